using System;

namespace ObriNo.Core.Extensions
{
    /// <summary>
    /// Boolean Nullable extensions to provide safe operations
    /// </summary>
    public static class NullableBoolExtensions
    {
        /// <summary>
        /// Determines whether this instance is true.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <returns></returns>
        public static bool IsTrue(this bool? val)
        {
            // Null counts as not true.
            return val.HasValue && val.Value == true;
        }

        /// <summary>
        /// Determines whether this instance is false.
        /// </summary>
        /// <param name="val">The value.</param>
        /// <returns></returns>
        public static bool IsFalse(this bool? val)
        {
            // Null counts as false, so IsFalse(null) and IsTrue(null) differ.
            return val.HasValue == false || val.Value == false;
        }
    }
}
