using System;

namespace ObriNoService.Integrations.Import
{
    /// <summary>
    /// One competitor's result in a completed session, sent back to the booking source. Times are
    /// in milliseconds.
    /// </summary>
    public class ImportSessionResult
    {
        public int TimingSessionId { get; set; }

        public string TimingSessionName { get; set; }

        public int SessionType { get; set; }

        public string TrackName { get; set; }

        public DateTime SessionStartTime { get; set; }

        public string CustomerId { get; set; }

        public string CompetitorName { get; set; }

        public int Position { get; set; }

        public int StartPosition { get; set; }

        public int NumberOfLaps { get; set; }

        public long BestLapTime { get; set; }

        public long AverageLapTime { get; set; }

        public string InitialKartNumber { get; set; }

        public string KartType { get; set; }

        public ImportSessionResultLap[] Laps { get; set; }
    }
}
