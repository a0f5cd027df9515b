/*
 * Turns whole numbers into TimeSpan values through the TimeSpan.From factory methods, so durations
 * read as 3.Minutes(); nothing is stored between calls.
 */
using System;

namespace ObriNo.Core.Extensions
{
    /// <summary>
    ///     Reads whole numbers as spans of time: 3.Minutes(), 15.Seconds(), 1.Hour().
    /// </summary>
    public static class TimeSpanExtensions
    {
        public static TimeSpan Seconds(this int value)
        {
            return TimeSpan.FromSeconds(value);
        }

        public static TimeSpan Minutes(this int value)
        {
            return TimeSpan.FromMinutes(value);
        }

        /// <summary>
        /// Gives the same span as Minutes, so 1.Minute() and 1.Minutes() are both 60 seconds.
        /// </summary>
        public static TimeSpan Minute(this int value)
        {
            return TimeSpan.FromMinutes(value);
        }

        public static TimeSpan Hour(this int value)
        {
            return TimeSpan.FromHours(value);
        }
    }
}
