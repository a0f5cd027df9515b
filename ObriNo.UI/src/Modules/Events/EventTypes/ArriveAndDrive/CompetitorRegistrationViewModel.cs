using System;

namespace ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive
{
    /// <summary>
    /// A registered competitor with runs still to drive, showing the next run.
    /// </summary>
    public class CompetitorRegistrationViewModel
    {
        public int EventCompetitorId { get; set; }

        public string CompetitorName { get; set; }

        public int BookingId { get; set; }

        public DateTime NextRunStartTime { get; set; }

        public string NextRunDuration { get; set; }

        public string BookingInfo { get; set; }
    }
}
