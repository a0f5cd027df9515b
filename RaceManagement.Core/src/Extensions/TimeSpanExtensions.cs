using System;

namespace RaceManagement.Core.Extensions
{
    public static class TimeSpanExtensions
    {
        /// <summary>
        /// Format a timespan as hmm:ss.
        /// </summary>
        /// <param name="self">The <see cref="TimeSpan"/> to format in hmm:ss.</param>
        /// <returns>the timespan formatted as hmm:ss.</returns>
        public static string Format(this TimeSpan self)
        {
            // For example, 1h05m03s gives "1:05:03" and 75s gives "1:15".
            if (self.TotalHours >= 1)
            {
                return $"{(int)self.TotalHours}:{self.Minutes:D2}:{self.Seconds:D2}";
            }

            if (self.TotalMinutes >= 1)
            {
                return $"{(int)self.TotalMinutes}:{self.Seconds:D2}";
            }

            // Under a minute only whole seconds are shown, so 42.9s gives "42".
            return $"{self.Seconds}";
        }
    }
}
