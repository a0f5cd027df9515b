/*
 * Data contract classes that describe the upload sent by UkartApiClient. An event holds sessions,
 * each session holds competitors, and each competitor holds laps with sector times plus penalties.
 * The DataMember names become the JSON keys when Newtonsoft serializes the tree, so renaming a C#
 * property leaves the output unchanged, while changing a Name changes the wire format.
 */
using System;
using System.Runtime.Serialization;

namespace RaceManagement.Exports
{
    [DataContract]
    class UkartEvent
    {
        [DataMember(Name = "event_id")]
        public string Id { get; set; }
        [DataMember(Name ="name")]
        public string Name { get; set; }
        /// <summary>
        /// Filled with the event date formatted as yyyy-MM-dd, as a string rather than a DateTime.
        /// </summary>
        [DataMember(Name = "date")]
        public string Date { get; set; }
        [DataMember(Name = "track")]
        public string Track { get; set; }
        [DataMember(Name = "sessions")]
        public UkartSession[] Sessions { get; set; }
    }

    [DataContract]
    class UkartSession
    {
        [DataMember(Name = "session_id")]
        public int Id { get; set; }
        /// <summary>
        /// One-based position of the session within the upload, separate from session_id, which
        /// comes from the timing id.
        /// </summary>
        [DataMember(Name = "number")]
        public int Number { get; set; }
        [DataMember(Name = "name")]
        public string Name { get; set; }
        /// <summary>
        /// Comma-joined names of the classes that have at least one competitor in the session, so
        /// two classes sharing one grid give both names separated by a comma.
        /// </summary>
        [DataMember(Name = "category")]
        public string Category { get; set; }
        /// <summary>
        /// Start time converted to UTC and written in round-trip format, or null when the session
        /// has no start time.
        /// </summary>
        [DataMember(Name = "start_time")]
        public string StartTime { get; set; }
        [DataMember(Name = "session_type")]
        public string SessionType { get; set; }
        [DataMember(Name = "status")]
        public string Status { get; set; }
        /// <summary>
        /// The later of the grid generation and result issue times, or 1 January 2000 when neither
        /// is set.
        /// </summary>
        [DataMember(Name = "last_change")]
        public DateTime LastChange { get; set; }
        [DataMember(Name = "competitors")]
        public UkartSessionCompetitor[] Competitors { get; set; }
    }

    [DataContract]
    class UkartSessionCompetitor
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }
        /// <summary>
        /// Nullable because it falls back to the grid position when no result exists; competitors
        /// with neither carry a null position.
        /// </summary>
        [DataMember(Name = "position")]
        public int? Position { get; set; }
        [DataMember(Name = "number")]
        public string Number { get; set; }
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "redact")]
        public bool Redact { get; set; }
        [DataMember(Name = "class")]
        public string Class { get; set; }
        [DataMember(Name = "sub_cls")]
        public string SubClass { get; set; }
        [DataMember(Name = "nat")]
        public string Nationality { get; set; }
        [DataMember(Name = "team")]
        public string Team { get; set; }
        [DataMember(Name = "chassis")]
        public string Chassis { get; set; }
        [DataMember(Name = "engine")]
        public string Engine { get; set; }
        /// <summary>
        /// Zero when the competitor has no grid position, unlike position, which stays null.
        /// </summary>
        [DataMember(Name = "grid_pos")]
        public int GridPosition { get; set; }
        [DataMember(Name = "grid_qual")]
        public string Qualification { get; set; }
        [DataMember(Name = "starter")]
        public bool Starter { get; set; }
        [DataMember(Name = "finisher")]
        public bool Finisher { get; set; }
        [DataMember(Name = "no_laps")]
        public int NumberOfLaps { get; set; }
        [DataMember(Name = "race_time")]
        public long RaceTime { get; set; }
        /// <summary>
        /// Average speed already converted to km/h and rounded to two decimals by the mapping.
        /// </summary>
        [DataMember(Name = "avg_sp")]
        public double AvgSpeeed { get; set; }
        [DataMember(Name = "gap")]
        public string Gap { get; set; }
        [DataMember(Name = "best_lap")]
        public long BestLapTime { get; set; }
        [DataMember(Name = "best_lap_no")]
        public int BestLapNumber { get; set; }
        [DataMember(Name = "best_lap_sp")]
        public double BestLapSpeed { get; set; }
        [DataMember(Name = "gain_loss")]
        public int GainLoss { get; set; }
        [DataMember(Name = "pen")]
        public bool HasPenalty { get; set; }
        [DataMember(Name = "pts")]
        public double Points { get; set; }
        [DataMember(Name = "cpts")]
        public double ChampPoints { get; set; }
        [DataMember(Name = "bs1")]
        public long BestSector1 { get; set; }
        [DataMember(Name = "bs2")]
        public long BestSector2 { get; set; }
        [DataMember(Name = "bs3")]
        public long BestSector3 { get; set; }
        /// <summary>
        /// Never null from the mapping: an absent list becomes an empty array, and laps numbered
        /// zero or below are left out.
        /// </summary>
        [DataMember(Name = "laps")]
        public UkartLap[] Laps { get; set; }
        [DataMember(Name = "penalties")]
        public UkartCompetitorPenalty[] Penalties { get; set; }
    }

    [DataContract]
    class UkartLap
    {
        [DataMember(Name = "no")]
        public int LapNumber { get; set; }
        [DataMember(Name = "pos")]
        public int Position { get; set; }
        [DataMember(Name = "lap_time")]
        public long LapTime { get; set; }
        [DataMember(Name = "race_time")]
        public long RaceTime { get; set; }
        [DataMember(Name = "sectors")]
        public UkartLapSector[] Sectors { get; set; }
    }

    [DataContract]
    class UkartLapSector
    {
        [DataMember(Name = "sid")]
        public string Id { get; set; }
        /// <summary>
        /// Zero when the lap's sector has no time.
        /// </summary>
        [DataMember(Name = "st")]
        public long SectorTime { get; set; }
    }

    [DataContract]
    class UkartCompetitorPenalty
    {
        /// <summary>
        /// Repeats the owning competitor's id from the id field.
        /// </summary>
        [DataMember(Name = "competitor_id")]
        public int CompetitorId { get; set; }
        [DataMember(Name = "pen")]
        public string Penalty { get; set; }
        [DataMember(Name = "comment")]
        public string Comment { get; set; }
    }
}
