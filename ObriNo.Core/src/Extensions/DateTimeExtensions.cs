using System;
using System.Linq;

namespace ObriNo.Core.Extensions
{
    /// <summary>
    /// DateTime Extensions to make handling it easier
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The Unix epoch in UTC is used for Utc values and for Unspecified and Local ones after conversion.
        /// </summary>
        private static readonly DateTime EpochUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// A local-kind epoch: local midnight of 1970-01-01.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970,1,1,0,0,0,DateTimeKind.Local);

        /// <summary>
        /// Rounds to next minute.
        /// </summary>
        /// <param name="time">The time.</param>
        /// <returns></returns>
        public static DateTime RoundToNextMinute(this DateTime time)
        {
            // This builds an Unspecified kind and drops milliseconds; 10:04:00.500 stays 10:04.
            var baseLine = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0);
            // Any nonzero second rounds up: 10:04:30 becomes 10:05.
            return time.Second > 0 ? baseLine.AddMinutes(1) : baseLine;
        }

        /// <summary>
        /// Rounds up.
        /// </summary>
        /// <param name="time">The time.</param>
        /// <param name="minuteInterval">The minute interval.</param>
        /// <returns></returns>
        public static DateTime RoundUp(this DateTime time, int minuteInterval)
        {
            var baseLine = new DateTime(time.Year, time.Month, time.Day, time.Hour, time.Minute, 0);
            // An exact multiple still moves forward a full interval. With 15: 10:07 becomes 10:15,
            // and 10:15 becomes 10:30. A zero interval throws DivideByZeroException.
            return baseLine.AddMinutes(minuteInterval - (time.Minute % minuteInterval));
        }

        /// <summary>
        /// Converts to epoch time.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <returns></returns>
        public static long ToEpochTime(this DateTime dateTime)
        {
            switch (dateTime.Kind)
            {
                case DateTimeKind.Utc:
                    return (long)(dateTime - EpochUtc).TotalMilliseconds;
                case DateTimeKind.Unspecified:
                {
                    // Unspecified is treated as local time by ToUniversalTime before measuring.
                    return (long)(dateTime.ToUniversalTime() - EpochUtc).TotalMilliseconds;
                }
                case DateTimeKind.Local:
                default:
                    return (long)(dateTime.ToUniversalTime() - EpochUtc).TotalMilliseconds;
            }
        }

        /// <summary>
        /// Betweens the specified dateTime.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <param name="from">From.</param>
        /// <param name="to">To.</param>
        /// <returns></returns>
        public static bool Between(this DateTime dateTime, DateTime from, DateTime to)
        {
            // Both ends are inclusive; the Kind of each value is ignored in the comparison.
            return dateTime >= from && dateTime <= to;
        }
    }
}
