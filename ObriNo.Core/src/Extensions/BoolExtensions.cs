using System;

namespace ObriNo.Core.Extensions
{
    /// <summary>
    /// Boolean Nullable extensions to provide safe operations
    /// </summary>
    public static class BoolExtensions
    {
        /// <summary>
        /// Truths the or null.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <returns></returns>
        public static bool? TrueOrNull(this bool? val)
        {
            // Both false and null map to null, so only true survives.
            return val == true ? true : (bool?)null;
        }


        /// <summary>
        /// Truths the or null.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <returns></returns>
        public static bool? TrueOrNull(this bool val)
        {
            // false becomes null, so a serializer that skips nulls leaves the field out.
            return val == true ? true : (bool?)null;
        }
    }
}
