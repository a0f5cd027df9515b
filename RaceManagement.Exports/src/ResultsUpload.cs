/*
 * Declares the data contract for posting one event's results. ResultsUpload holds the event-level
 * fields and the lists of officials, competitors, sessions and merges. ResultOfficial describes
 * one official, and ResultSession describes each session with its classes, entries, results, best
 * times and display settings. Only members marked DataMember belong to the contract, and each is
 * written under its Name rather than its property name. A property can be renamed without changing
 * the upload, but editing a Name string changes the key the service receives.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using RaceManagement.Core.ResultsIntegration;

namespace RaceManagement.Exports
{
    /// <summary>
    /// Wire contract for one event's results as posted to the results service; the DataMember
    /// names are the keys the service reads. Built by JsonResultBuilder.
    /// </summary>
    [DataContract]
    public class ResultsUpload
    {
        /// <summary>
        /// A non-nullable int, unlike the championship upload's TimingSystemId, so an unset id is
        /// sent as 0.
        /// </summary>
        [DataMember(Name = "timing_system_id")]
        public int TimingSystemId { get; set; }

        [DataMember(Name = "event_id")]
        public string EventId { get; set; }

        /// <summary>
        /// Nullable, so an event without a UUID is sent with a null value beside event_id and
        /// event_code.
        /// </summary>
        [DataMember(Name = "event_uuid")]
        public Guid? EventUuid { get; set; }

        [DataMember(Name = "champ_code")]
        public string ChampCode { get; set; }

        [DataMember(Name = "event_name")]
        public string EventName { get; set; }

        /// <summary>
        /// Its Kind decides whether a JSON serializer writes a UTC marker, an offset or neither;
        /// DateTimeExtensions sets a UTC or local kind on stored times.
        /// </summary>
        [DataMember(Name = "event_date")]
        public DateTime EventDate { get; set; }

        /// <summary>
        /// Sent separately from event_date; nothing in this type keeps the two consistent.
        /// </summary>
        [DataMember(Name = "event_year")]
        public int EventYear { get; set; }

        [DataMember(Name = "event_code")]
        public string EventCode { get; set; }

        /// <summary>
        /// True once the last scheduled session is closed or issued.
        /// </summary>
        [DataMember(Name = "event_complete")]
        public bool EventComplete { get; set; }

        [DataMember(Name = "track_name")]
        public string TrackName { get; set; }

        [DataMember(Name = "track_length")]
        public int TrackLength { get; set; }

        [DataMember(Name = "booking_event_id")]
        public string BookingEventId { get; set; }

        [DataMember(Name = "booking_event_uri")]
        public string BookingEventUri { get; set; }

        [DataMember(Name = "booking_source")]
        public string BookingSource { get; set; }

        [DataMember(Name = "provisional")]
        public bool Provisional { get; set; }

        [DataMember(Name = "hidden")]
        public bool Hidden { get; set; }

        [DataMember(Name = "publish_scheduled_start_times")]
        public bool PublishScheduledStartTimes { get; set; }

        [DataMember(Name = "publish_notifications")]
        public bool PublishNotifications { get; set; }

        [DataMember(Name = "show_nationality")]
        public bool ShowNationality { get; set; }

        [DataMember(Name = "publish_session_running_time")]
        public bool PublishSessionRunningTime { get; set; }

        [DataMember(Name = "live_timing_account_name")]
        public string LiveTimingAccountName { get; set; }

        [DataMember(Name = "classes")]
        public string[] Classes { get; set; }

        /// <summary>
        /// Each official's signature travels inline as base64 text, so signature images add
        /// directly to the upload size.
        /// </summary>
        [DataMember(Name = "officials")]
        public ResultOfficial[] Officials { get; set; }

        /// <summary>
        /// Lists are written as JSON arrays in list order.
        /// </summary>
        [DataMember(Name = "competitors")]
        public List<ResultCompetitor> Competitors { get; set; }

        [DataMember(Name = "sessions")]
        public List<ResultSession> Sessions { get; set; }

        [DataMember(Name = "merges")]
        public List<ResultMerge> Merges { get; set; }
    }

    /// <summary>
    /// An official of the event with their role and signature image, base64 encoded ("" when
    /// there is none).
    /// </summary>
    [DataContract]
    public class ResultOfficial
    {
        [DataMember(Name = "role")]
        public string Role { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// The key is signature although the property name says base64.
        /// </summary>
        [DataMember(Name = "signature")]
        public string Base64Signature { get; set; }
    }

    /// <summary>
    /// One session of a results upload: its entries, laps, results and best times. Start times are
    /// sent both in UTC and as local time.
    /// </summary>
    [DataContract]
    public class ResultSession
    {
        /// <summary>
        /// Session keys such as tid, no, cls and sbc are abbreviated on the wire and must stay
        /// exactly as written, or the service will not find them.
        /// </summary>
        [DataMember(Name = "tid")]
        public int TimingId { get; set; }

        [DataMember(Name = "uuid")]
        public Guid? SessionUuid { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "no")]
        public int Number { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "track_name")]
        public string TrackName { get; set; }

        [DataMember(Name = "track_length")]
        public int TrackLength { get; set; }

        [DataMember(Name = "circuit_map")]
        public string CircuitMap { get; set; }

        [DataMember(Name = "comment")]
        public string Comment { get; set; }

        [DataMember(Name = "cls")]
        public ResultClass[] Classes { get; set; }

        [DataMember(Name = "split_grid")]
        public bool SplitGrid { get; set; }

        [DataMember(Name = "sbc")]
        public bool SeparateResultByClass { get; set; }

        /// <summary>
        /// IEnumerable members are enumerated when serialized, so a deferred query assigned here is
        /// evaluated at that point, not when the session is built.
        /// </summary>
        [DataMember(Name = "penalties")]
        public IEnumerable<CompetitorPenalty> Penalties { get; set; }

        [DataMember(Name = "notifications")]
        public IEnumerable<CompetitorNotification> Notifications { get; set; }

        [DataMember(Name = "scheduled_start_time")]
        public DateTime? ScheduledStartTime { get; set; }

        /// <summary>
        /// The UTC and local values are independent properties, and nothing here derives one from
        /// the other.
        /// </summary>
        [DataMember(Name = "local_scheduled_start_time")]
        public DateTime? LocalScheduledStartTime { get; set; }

        [DataMember(Name = "start_time")]
        public DateTime? StartTime { get; set; }

        [DataMember(Name = "local_start_time")]
        public DateTime? LocalStartTime { get; set; }

        [DataMember(Name = "session_type")]
        public string SessionType { get; set; }

        [DataMember(Name = "session_type_id")]
        public int SessionTypeId { get; set; }

        [DataMember(Name = "competitors")]
        public IEnumerable<ResultSessionCompetitor> Competitors { get; set; }

        [DataMember(Name = "results")]
        public SessionResult[] Results { get; set; }

        [DataMember(Name = "results_last_issued")]
        public DateTime? TimeResultsLastIssued { get; set; }

        /// <summary>
        /// The version counters are plain ints and are sent as 0 when never set.
        /// </summary>
        [DataMember(Name = "results_version")]
        public int ResultsVersion { get; set; }

        [DataMember(Name = "grid_last_generated")]
        public DateTime? GridLastGenerated { get; set; }

        [DataMember(Name = "grid_version")]
        public int GridVersion { get; set; }

        [DataMember(Name = "show_version")]
        public bool ShowVersion { get; set; }

        [DataMember(Name = "weather")]
        public string Weather { get; set; }

        /// <summary>
        /// Nullable, so a session without a reading sends null rather than 0.
        /// </summary>
        [DataMember(Name = "temperature")]
        public int? Temperature { get; set; }

        [DataMember(Name = "track_condition")]
        public string TrackCondition { get; set; }

        [DataMember(Name = "best_times")]
        public List<BestTime> BestTimes { get; set; }

        /// <summary>
        /// Nullable, while decimal_places is a plain int that defaults to 0.
        /// </summary>
        [DataMember(Name = "number_of_sectors")]
        public int? NumberOfSectors { get; set; }

        [DataMember(Name = "decimal_places")]
        public int DecimalPlaces { get; set; }

        [DataMember(Name = "show_tyres")]
        public bool ShowTyres { get; set; }
    }
}
