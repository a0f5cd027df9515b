/*
 * Gives the current clock through ISystemTime, reading DateTime again on every property access.
 */
using System;

namespace ObriNo.Core.Infrastructure
{
    public class SystemTime : ISystemTime
    {
        public DateTime UtcTime
        {
            get { return DateTime.UtcNow; }
        }

        public DateTime LocalTime
        {
            get { return DateTime.Now; }
        }
    }
}
