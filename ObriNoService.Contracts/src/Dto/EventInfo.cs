/*
 * Carries one event as the service describes it to a client: its dates, type, promoter, track,
 * publishing options and report images, plus arrays of championships, groups and officials. Every
 * member is a settable property with no logic of its own, so each value reads exactly as it was
 * received.
 */
using System;
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Full event details with its championships, groups and officials.
    /// </summary>
    public class EventInfo
    {
        public int EventId { get; set; }
        /// <summary>
        /// EventDate and EventEndDate are both non-nullable, so every event carries an end date.
        /// </summary>
        public DateTime EventDate { get; set; }
        public DateTime EventEndDate { get; set; }
        public EventType EventType { get; set; }
        public string Name { get; set; }
        public string PromoterName { get; set; }
        public int PromoterId { get; set; }
        /// <summary>
        /// DriverNumberDisplayMode and NumberDisplayMode use the same enum type but are separate
        /// settings.
        /// </summary>
        public NumberDisplayMode DriverNumberDisplayMode { get; set; }
        public KartAssignmentType KartAssignmentType { get; set; }
        public NumberDisplayMode NumberDisplayMode { get; set; }
        public bool RetainKartAcrossSessions { get; set; }
        public bool HasKarts { get; set; }
        public bool UseTransponderMap { get; set; }
        public string TrackName { get; set; }
        public int TrackId { get; set; }
        public bool PublishLiveResults { get; set; }
        public string ResultsEventCode { get; set; }
        public bool ShowInWebsiteEventList { get; set; }
        /// <summary>
        /// ScheduledStartTime may be null. StartTime below is a separate value and need not equal
        /// it.
        /// </summary>
        public DateTime? ScheduledStartTime { get; set; }
        /// <summary>
        /// Earliest actual or scheduled start; null when none is known.
        /// </summary>
        public DateTime? StartTime { get; set; }
        public bool IsChampEvent { get; set; }
        public bool IsTeamEvent { get; set; }
        public string DefaultRunDuration { get; set; }
        /// <summary>
        /// Championships, Groups and EventOfficials are arrays and may be null or empty, so code
        /// that reads them must handle both cases.
        /// </summary>
        public EventChampionshipInfo[] Championships { get; set; }
        public CompetitorGroupInfo[] Groups { get; set; }
        public bool ResultPublishEnabled { get; set; }
        public string PublicResultsUrl { get; set; }
        public bool FirstHeatInOrderOfEntry { get; set; }
        public bool ShowGridGeneration { get; set; }
        public bool IsStarted { get; set; }
        public bool IsComplete { get; set; }
        public bool IsImported { get; set; }
        public GridReportFormat DefaultGridReportFormat { get; set; }
        public EventOfficialInfo[] EventOfficials { get; set; }
        public string EventReportImageFullName { get; set; }
        public string EventReportFooterImage { get; set; }
        /// <summary>
        /// LastWebUpload is nullable, so an event may have no upload time recorded.
        /// </summary>
        public DateTime? LastWebUpload { get; set; }
        public EventCompetitorType CompetitorType { get; set; }
        public bool CompleteEventRequired { get; set; }
        public TimingSource PrimaryTimingSource { get; set; }
        public string UkartEventId { get; set; }
        public bool PublishScheduledStartTimes { get; set; }
        public bool PublishSessionRunningTime { get; set; }
        public bool PublishNotifications { get; set; }
        /// <summary>
        /// QualifyingSessionPercentageThreshold is a double, and no range is enforced on it here.
        /// </summary>
        public double QualifyingSessionPercentageThreshold { get; set; }
    }
}
