using System;

namespace ObriNo.UI.Extensions
{
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// The time as h:mm:ss in whole seconds, e.g. 1:05:09; hours are not wrapped at a day.
        /// </summary>
        public static string Format(this TimeSpan time)
        {
            return $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}";
        }
    }
}
