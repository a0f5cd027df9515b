/*
 * Data contracts for result exchange: a merge with its classes, buckets and per-competitor
 * results; session results with best laps, sectors and tyres; competitor records with per-lap
 * detail; and penalty, notification and best-time records. Each property is bound to a short
 * DataMember name, and that name, not the property name, is what appears in serialized data, so
 * renaming a property is harmless while changing a Name breaks readers of existing data. Keys are
 * scoped per type, so the same key can mean different things in different types. Only
 * SessionResult computes values; every other member is a plain get/set property.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ObriNo.Core.Model;
using ObriNo.Core.Enums;


namespace RaceManagement.Core.ResultsIntegration
{
    /// <summary>
    /// One merged result set. Classes, ResultBuckets and Comments are arrays, while Results accepts
    /// any enumerable, so a lazily built sequence is enumerated only when the object is written.
    /// </summary>
    [DataContract]
    public class ResultMerge
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        
        [DataMember(Name = "tid")]
        public int TimingId { get; set; }

        [DataMember(Name = "cls")]
        public ResultClass[] Classes { get; set; }

        [DataMember(Name = "lsid")]
        public int LastSessionId { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "heading")]
        public string Heading { get; set; }

        [DataMember(Name = "rb")]
        public string[] ResultBuckets { get; set; }

        /// <summary>
        /// Each row carries its own competitor identifiers (ecid, tcid, aid, agid, tpid), so it can
        /// be matched without a separate competitor lookup.
        /// </summary>
        [DataMember(Name = "res")]
        public IEnumerable<MergeResult> Results { get; set; }

        [DataMember(Name = "sbc")]
        public bool SplitByClass { get; set; }

        [DataMember(Name = "merge_grouping")]
        public MergeGrouping MergeGrouping { get; set; }

        [DataMember(Name = "comments")]
        public string[] Comments { get; set; }
    }
    
    
    /// <summary>
    /// Time and Lap are nullable, so a record can name its type and competitor with no time or lap
    /// set. Readers must treat null as absent, not as zero.
    /// </summary>
    [DataContract]
    public class BestTime
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }
        
        [DataMember(Name = "ecid")]
        public string TimingEventCompetitorId { get; set; }
        
        [DataMember(Name = "t")]
        public TimeStamp? Time { get; set; }
        
        [DataMember(Name = "l")]
        public int? Lap { get; set; }
    }
    
    /// <summary>
    /// Links a penalty to a competitor by the same ecid string that the result and competitor types
    /// use.
    /// </summary>
    [DataContract]
    public class CompetitorPenalty
    {
        [DataMember(Name = "ecid")]
        public string TimingEventCompetitorId { get; set; }

        [DataMember(Name = "pen")]
        public string Penalty { get; set; }

        [DataMember(Name = "c")]
        public string Comment { get; set; }

        /// <summary>
        /// The key "tid" is the same one ResultMerge uses for its TimingId, but here it holds the
        /// penalty's own id.
        /// </summary>
        [DataMember(Name="tid")]
        public int TimingPenaltyId { get; set; }
    }
    
    
    /// <summary>
    /// RequestedTime is a non-nullable DateTime, so if it is left unset it is written as
    /// DateTime.MinValue rather than omitted. DisplayEndTime is nullable and can be absent.
    /// </summary>
    [DataContract]
    public class CompetitorNotification
    {
        [DataMember(Name = "ecid")]
        public string TimingEventCompetitorId { get; set; }

        [DataMember(Name = "type")]
        public DriverNotificationType NotificationType { get; set; }

        [DataMember(Name = "requested_time")]
        public DateTime RequestedTime { get; set; }

        [DataMember(Name = "display_end_time")]
        public DateTime? DisplayEndTime { get; set; }

        [DataMember(Name = "message")]
        public string NotificationMessage { get; set; }
    }
    
    
    /// <summary>
    /// Session-level competitor entry. It has the identity fields of ResultCompetitor, plus
    /// RaceCompetitorId, grid, pit and team-driver data and the per-lap list.
    /// </summary>
    [DataContract]
    public class ResultSessionCompetitor
    {
        [DataMember(Name = "nm")]
        public string Number { get; set; }

        [DataMember(Name = "na")]
        public string Name { get; set; }

        [DataMember(Name = "redact")]
        public bool HideName { get; set; }

        [DataMember(Name = "c")]
        public string ClassCode { get; set; }

        [DataMember(Name = "sc")]
        public string SubClassCode { get; set; }

        [DataMember(Name = "n")]
        public bool? IsNovice { get; set; }
        
        [DataMember(Name="bid")]
        public string BookingId { get; set; }

        [DataMember(Name = "rcid")]
        public int RaceCompetitorId { get; set; }

        [DataMember(Name = "ecid")]
        public string TimingEventCompetitorId { get; set; }

        [DataMember(Name="tcid")]
        public string TimingCompetitorId { get; set; }

        [DataMember(Name = "aid")]
        public string PrivenexCustomerId { get; set; }

        [DataMember(Name="agid")]
        public string PrivenexGlobalId { get; set; }

        [DataMember(Name="tpid")]
        public string ThirdPartyId { get; set; }

        [DataMember(Name="ch")]
        public string Chassis { get; set; }

        [DataMember(Name="e")]
        public string Engine { get; set; }

        /// <summary>
        /// TeamName uses the key "rt" here and in ResultCompetitor, but "tn" in MergeResult, so
        /// readers must pick the key that matches the type.
        /// </summary>
        [DataMember(Name="rt")]
        public string TeamName { get; set; }

        [DataMember(Name="etid")]
        public string ExternalTeamId { get; set; }

        [DataMember(Name="cc")]
        public string CountryCode { get; set; }

        [DataMember(Name="lic")]
        public string LicenceNumber { get; set; }

        [DataMember(Name="cm")]
        public bool? IsClubMember { get; set; }

        /// <summary>
        /// Both grid positions are nullable here, so an unset grid can be sent as null. In
        /// SessionResult the same data is a plain int and defaults to 0.
        /// </summary>
        [DataMember(Name="gp")]
        public int? GridPosition { get; set; }

        [DataMember(Name = "class_grid_pos")]
        public int? ClassGridPosition { get; set; }

        [DataMember(Name="gq")]
        public string GridQualification { get; set; }
        
        [DataMember(Name="tdn")]
        public string TeamDriverName { get; set; }
        
        [DataMember(Name="number_of_pit_stops")]
        public int NumberOfPitStops { get; set; }
        
        [DataMember(Name="nbgc")]
        public string NumberBackgroundColour { get; set; }

        [DataMember(Name = "nfgc")]
        public string NumberForegroundColour { get; set; }
        
        /// <summary>
        /// One entry per lap, each with its own position, times, flags and sectors.
        /// </summary>
        [DataMember(Name = "laps")]
        public IEnumerable<CompetitorLapDto> Laps { get; set; }

    }
    
    /// <summary>
    /// LapTime and RaceTime are non-nullable TimeStamps, so every lap entry carries both. The
    /// best-lap flags are nullable, so they can be left unset instead of false.
    /// </summary>
    [DataContract]
    public class CompetitorLapDto
    {
        [DataMember(Name = "n")]
        public int LapNumber { get; set; }

        [DataMember(Name = "p")]
        public int Position { get; set; }

        [DataMember(Name = "lt")]
        public TimeStamp LapTime { get; set; }

        [DataMember(Name = "tt")]
        public TimeStamp RaceTime { get; set; }

        /// <summary>
        /// Shares the "blor" key with SessionResult.IsBestLapOfRace.
        /// </summary>
        [DataMember(Name = "blor")]
        public bool? IsBestLap { get; set; }

        [DataMember(Name = "pb")]
        public bool? IsPBestLap { get; set; }

        [DataMember(Name = "sectors")]
        public IEnumerable<CompetitorLapSector> SectorTimes { get; set; }

        [DataMember(Name="ty")]
        public string TyreType { get; set; }
        
        /// <summary>
        /// A plain bool, so it is always written and defaults to false.
        /// </summary>
        [DataMember(Name="lap_disallowed")]
        public bool LapTimeDisallowed { get; set; }
    }
    
    /// <summary>
    /// SectorId is a string rather than a fixed slot, so a lap can list any number of sectors.
    /// SessionResult, by contrast, has exactly three best-sector slots.
    /// </summary>
    [DataContract]
    public class CompetitorLapSector
    {
        [DataMember(Name="sid")]
        public string SectorId { get; set; }

        [DataMember(Name = "st")]
        public TimeStamp? SectorTime { get; set; }

        [DataMember(Name="bs")]
        public bool? IsBestSector { get; set; }

        [DataMember(Name="pbs")]
        public bool? IsPBestSector { get; set; }
    }

    /// <summary>
    /// One row of a merged result. It has both an overall Position and a ClassPosition, and its
    /// outcome is carried as strings (OverallResult, Tiebreak, Breakdown) rather than numbers.
    /// </summary>
    [DataContract]
    public class MergeResult
    {
        [DataMember(Name = "p")]
        public int Position { get; set; }
        
        [DataMember(Name = "clsp")]
        public int ClassPosition { get; set; }

        [DataMember(Name = "ecid")]
        public string TimingEventCompetitorId { get; set; }
        
        [DataMember(Name = "tcid")]
        public string TimingCompetitorId { get; set; }

        [DataMember(Name="aid")]
        public string PrivenexCustomerId { get; set; }
        [DataMember(Name="agid")]
        public string PrivenexGlobalId { get; set; }
        [DataMember(Name="tpid")]
        public string ThirdPartyId { get; set; }

        [DataMember(Name = "nm")]
        public string Number { get; set; }

        [DataMember(Name = "na")]
        public string Name { get; set; }

        [DataMember(Name = "redact")]
        public bool HideName { get; set; }

        [DataMember(Name = "c")]
        public string ClassCode { get; set; }

        [DataMember(Name = "sc")]
        public string SubClass { get; set; }

        [DataMember(Name = "or")]
        public string OverallResult { get; set; }

        [DataMember(Name = "tb")]
        public string Tiebreak { get; set; }

        /// <summary>
        /// The key "b" here is a string array, while in SessionResult "b" is the gap to the leader
        /// and in TyreInfo it is a best-lap flag.
        /// </summary>
        [DataMember(Name = "b")]
        public string[] Breakdown { get; set; }

        /// <summary>
        /// HeatPoints and ChampPoints are doubles, so fractional points survive serialization.
        /// </summary>
        [DataMember(Name = "hp")]
        public double HeatPoints { get; set; }

        [DataMember(Name = "cp")]
        public double ChampPoints { get; set; }
        
        [DataMember(Name = "gc")]
        public string GroupCode { get; set; }
        
        [DataMember(Name="gpc")]
        public string GroupPositionCode { get; set; }
        
        /// <summary>
        /// Keyed "tn", unlike the "rt" used for TeamName in the competitor types.
        /// </summary>
        [DataMember(Name="tn")]
        public string TeamName { get; set; }

        [DataMember(Name="etid")]
        public string ExternalTeamId { get; set; }

        [DataMember(Name="nbgc")]
        public string NumberBackgroundColour { get; set; }

        [DataMember(Name = "nfgc")]
        public string NumberForegroundColour { get; set; }
    }
    
    /// <summary>
    /// One competitor's result in a session. Numeric positions and times sit beside preformatted
    /// strings, so readers can display them without formatting of their own.
    /// </summary>
    [DataContract]
    public class SessionResult
    {
        [DataMember(Name="p")]
        public int Position { get; set; }

        [DataMember(Name="fp")]
        public string FormattedPosition { get; set; }

        [DataMember(Name = "cls_pos")]
        public int ClassPosition { get; set; }

        [DataMember(Name = "fmt_cls_pos")]
        public string FormattedClassPosition { get; set; }

        [DataMember(Name="ecid")]
        public string TimingEventCompetitorId { get; set; }
        
        [DataMember(Name="nl")]
        public int NumberOfLaps { get; set; }
        
        [DataMember(Name="t_ms")]
        public TimeStamp RaceTime { get; set; }

        /// <summary>
        /// Computed from RaceTime through ToExportString on every read and has no setter, so "t"
        /// and "t_ms" always come from the same TimeStamp. Only RaceTime needs to be set.
        /// </summary>
        [DataMember(Name = "t")]
        public string FormattedRaceTime => RaceTime.ToExportString();

        [DataMember(Name="starter")]
        public bool Starter { get; set; }

        [DataMember(Name="finisher")]
        public bool Finisher { get; set; }

        [DataMember(Name="avg")]
        public float AverageSpeed { get; set; }

        /// <summary>
        /// Gaps are preformatted strings, overall and within the class.
        /// </summary>
        [DataMember(Name="b")]
        public string BehindLeader { get; set; }
        
        [DataMember(Name="gap_to_next")]
        public string BehindNext { get; set; }

        [DataMember(Name = "cls_gap_to_leader")]
        public string ClassGapToLeader { get; set; }

        [DataMember(Name = "cls_gap_to_next")]
        public string ClassGapToNext { get; set; }

        /// <summary>
        /// Plain ints, so an unset grid position is written as 0 rather than null.
        /// </summary>
        [DataMember(Name="g")]
        public int GridPosition { get; set; }

        [DataMember(Name = "class_grid_pos")]
        public int ClassGridPosition { get; set; }

        [DataMember(Name="blt_ms")]
        public TimeStamp BestLapTime { get; set; }

        /// <summary>
        /// Computed from BestLapTime in the same way that FormattedRaceTime is computed from
        /// RaceTime.
        /// </summary>
        [DataMember(Name = "blt")]
        public string FormattedBestLapTime => BestLapTime.ToExportString();

        [DataMember(Name="bln")]
        public int BestLapNumber { get; set; }

        [DataMember(Name="blavg")]
        public float BestLapAverageSpeed { get; set; }

        [DataMember(Name="gpts")]
        public double GridPoints { get; set; }

        [DataMember(Name="pts")]
        public double ChampPoints { get; set; }

        /// <summary>
        /// The overall and class grid gain or loss are signed ints.
        /// </summary>
        [DataMember(Name="pls")]
        public int GridGainLoss { get; set; }

        [DataMember(Name="cls_grid_delta")]
        public int ClassGridGainLoss { get; set; }

        [DataMember(Name="pen")]
        public bool? HasPenalty { get; set; }

        /// <summary>
        /// Each best sector is paired with the lap it was set on (bs1 with bs1l, and so on). Both
        /// are nullable and are set independently, and UltimateLap reads only the times.
        /// </summary>
        [DataMember(Name = "bs1")]
        public TimeStamp? BestSector1 { get; set; }
        [DataMember(Name = "bs1l")]
        public int? BestSector1Lap { get; set; }

        [DataMember(Name="bs2")]
        public TimeStamp? BestSector2 { get; set; }
        [DataMember(Name="bs2l")]
        public int? BestSector2Lap { get; set; }

        [DataMember(Name="bs3")]
        public TimeStamp? BestSector3 { get; set; }
        [DataMember(Name="bs3l")]
        public int? BestSector3Lap { get; set; }

        /// <summary>
        /// The best-of-race flags are nullable, so they can be left unset instead of false.
        /// </summary>
        [DataMember(Name="blor")]
        public bool? IsBestLapOfRace { get; set; }

        [DataMember(Name="bs1or")]
        public bool? IsBestSector1 { get; set; }

        [DataMember(Name="bs2or")]
        public bool? IsBestSector2 { get; set; }

        [DataMember(Name="bs3or")]
        public bool? IsBestSector3 { get; set; }

        [DataMember(Name="number_of_pit_stops")]
        public int NumberOfPitStops { get; set; }

        /// <summary>
        /// One TyreInfo per tyre type used, each with its own lap count.
        /// </summary>
        [DataMember(Name="ty")]
        public TyreInfo[] TyreTypes { get; set; }

        /// <summary>
        /// The sum of the three best sectors, and null only when all three are null. A missing
        /// sector counts as TimeStamp.Zero, so with BestSector1 = 30.100, BestSector2 = 25.400 and
        /// BestSector3 null, the result is 55.500, a partial total rather than null.
        /// </summary>
        [DataMember(Name="ultimate")]
        public TimeStamp? UltimateLap => (BestSector1 == null && BestSector2 == null && BestSector3 == null) ? (TimeStamp?) null : ((BestSector1 == null ? TimeStamp.Zero : BestSector1.Value) + (BestSector2 == null ? TimeStamp.Zero : BestSector2.Value) + (BestSector3 == null ? TimeStamp.Zero : BestSector3.Value));
    }

    /// <summary>
    /// One tyre type with the number of laps run on it and an optional best-lap flag.
    /// </summary>
    [DataContract]
    public class TyreInfo
    {
        [DataMember(Name="t")]
        public string TyreType { get; set; }

        [DataMember(Name="l")]
        public int Laps { get; set; }

        [DataMember(Name="b")]
        public bool? IsBestLap { get; set; }
    }
    
    /// <summary>
    /// Event-level competitor record with no grid, pit or lap data and no RaceCompetitorId. Its
    /// identity keys match ResultSessionCompetitor, so the two line up on ecid.
    /// </summary>
    [DataContract]
    public class ResultCompetitor
    {
        [DataMember(Name = "nm")]
        public string Number { get; set; }

        [DataMember(Name = "na")]
        public string Name { get; set; }

        [DataMember(Name = "redact")]
        public bool HideName { get; set; }

        [DataMember(Name = "c")]
        public string ClassCode { get; set; }

        [DataMember(Name = "sc")]
        public string SubClassCode { get; set; }

        [DataMember(Name = "n")]
        public bool? IsNovice { get; set; }

        [DataMember(Name="bid")]
        public string BookingId { get; set; }

        [DataMember(Name = "ecid")]
        public string TimingEventCompetitorId { get; set; }

        [DataMember(Name = "tcid")]
        public string TimingCompetitorId { get; set; }

        [DataMember(Name = "aid")]
        public string PrivenexCustomerId { get; set; }

        [DataMember(Name="agid")]
        public string PrivenexGlobalId { get; set; }

        [DataMember(Name="ch")]
        public string Chassis { get; set; }

        [DataMember(Name="e")]
        public string Engine { get; set; }

        [DataMember(Name="rt")]
        public string TeamName { get; set; }

        [DataMember(Name="etid")]
        public string ExternalTeamId { get; set; }

        [DataMember(Name="cc")]
        public string CountryCode { get; set; }

        [DataMember(Name="lic")]
        public string LicenceNumber { get; set; }

        [DataMember(Name="cm")]
        public bool? IsClubMember { get; set; }

        [DataMember(Name="nbgc")]
        public string NumberBackgroundColour { get; set; }

        [DataMember(Name = "nfgc")]
        public string NumberForegroundColour { get; set; }
        
        /// <summary>
        /// ThirdPartyId keeps the same "tpid" key it has in ResultSessionCompetitor and
        /// MergeResult.
        /// </summary>
        [DataMember(Name="tpid")]
        public string ThirdPartyId { get; set; }
    }
}
