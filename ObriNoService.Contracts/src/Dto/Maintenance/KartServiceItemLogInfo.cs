/*
 * Reports one service item's state: its interval type, last work time, and remaining laps and
 * hours.
 */
using System;

namespace ObriNoService.Contracts.Dto.Maintenance
{
    public class KartServiceItemLogInfo
    {
        public int ServiceItemId { get; set; }

        public ServiceIntervalTypeInfo ServiceIntervalType { get; set; }

        public string Description { get; set; }

        public DateTime? LastWork { get; set; }

        /// <summary>
        /// Remaining laps are whole numbers while remaining hours are a double, so hours can be
        /// fractional.
        /// </summary>
        public int LapsRemaining { get; set; }

        public double HoursRemaining { get; set; }
    }
}
