/*
 * Combines a kart's identity and number colours with one service item's interval type, last work
 * time and remaining laps and hours, the same service fields KartServiceItemLogInfo carries.
 */
using System;

namespace ObriNoService.Contracts.Dto.Maintenance
{
    public class UpcomingServiceItem
    {
        public int KartId { get; set; }

        public string KartNumber { get; set; }

        public string KartName { get; set; }

        public string KartNumberBgColour { get; set; }

        public string KartNumberFgColour { get; set; }

        public int ServiceItemId { get; set; }

        public ServiceIntervalTypeInfo ServiceIntervalType { get; set; }

        public string Description { get; set; }

        public DateTime? LastWork { get; set; }

        public int LapsRemaining { get; set; }

        public double HoursRemaining { get; set; }
    }
}
