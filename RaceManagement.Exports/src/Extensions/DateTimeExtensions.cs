using System;

namespace RaceManagement.Exports.Extensions
{
    /// <summary>
    /// Marks stored times for upload. Times stored without a kind are local times.
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The time in UTC; an unspecified kind is taken as local time.
        /// </summary>
        public static DateTime ToUtcTime(this DateTime time)
        {
            return time.Kind == DateTimeKind.Utc ? time : DateTime.SpecifyKind(time, DateTimeKind.Local).ToUniversalTime();
        }

        public static DateTime? ToUtcTime(this DateTime? time)
        {
            return time?.ToUtcTime();
        }

        /// <summary>
        /// The time as local time, so it is written with its offset; an unspecified kind is
        /// already local.
        /// </summary>
        public static DateTime? ToLocal(this DateTime? time)
        {
            if (!time.HasValue)
                return null;

            return time.Value.Kind == DateTimeKind.Utc ? time.Value.ToLocalTime() : DateTime.SpecifyKind(time.Value, DateTimeKind.Local);
        }
    }
}
