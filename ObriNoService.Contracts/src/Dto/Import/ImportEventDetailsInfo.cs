using System;

namespace ObriNoService.Contracts.Dto.Import
{
    /// <summary>
    /// Booked event read for import, with its class groups as the user will create them.
    /// </summary>
    public class ImportEventDetailsInfo
    {
        public Guid? ImportId { get; set; }
        public string EventName { get; set; }
        public DateTime EventDate { get; set; }
        public TimeSpan StartTime { get; set; }
        public int BookedCompetitors { get; set; }
        public int RegisteredCompetitors { get; set; }
        public bool PublishResultsToWeb { get; set; }
        public string ResultsEventCode { get; set; }
        /// <summary>
        /// 0 for no track.
        /// </summary>
        public int TrackId { get; set; }
        public bool EnableClassTrackSelection { get; set; }
        public int NumberOfEmergencyPracticeSessions { get; set; }
        public RaceClassGroupInfo[] ClassGroups { get; set; }
        public string[] Warnings { get; set; }
    }
}
