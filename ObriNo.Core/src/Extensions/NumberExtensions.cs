using System;

namespace ObriNo.Core.Extensions
{
    /// <summary>
    /// Number extensions for displaying positions.
    /// </summary>
    public static class NumberExtensions
    {
        /// <summary>
        /// Converts to position.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <returns></returns>
        public static string ToPosition(this short position)
        {
            return ToPosition((int)position);
        }

        /// <summary>
        /// Converts to position.
        /// </summary>
        /// <param name="position">The position.</param>
        /// <returns></returns>
        public static string ToPosition(this int position)
        {
            var p = position.ToString();
            // Only 11 to 13 are exempt. 111 becomes "111st" and 112 becomes "112nd". Negatives
            // also take a suffix, such as "-1st".
            if (p.EndsWith("1") && position != 11)
            {
                return p + "st";
            }
            if (p.EndsWith("2") && position != 12)
            {
                return p + "nd";
            }
            if (p.EndsWith("3") && position != 13)
            {
                return p + "rd";
            }
            return p + "th";
        }
    }
}
