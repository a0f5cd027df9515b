/*
 * Describes one lap passing for a competitor in a form sent through data-contract serialization,
 * with each property written under a short key. It carries who the lap belongs to, the lap and
 * race times, the primary, latest and fallback timestamps, split times with per-loop detail,
 * signal quality, and flag, battery and pit status. SplitLoopInfo is the read-only per-loop record
 * held in LoopInfo.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Only members marked DataMember are serialized, each under its Name, so renaming a C#
    /// property keeps the wire format, while changing a Name breaks any reader expecting the old
    /// key. The debugger shows number, transponder, lap, status, latest raw time, lap time and race
    /// time.
    /// </summary>
    [DataContract]
    [DebuggerDisplay("{CompetitorNumber} {TransponderId} {LapNumber} {Status} {LatestRawTimestamp} {LapTime} {RaceTime}")]
    public class CompetitorLapInfo
    {
        [DataMember(Name="rc")]
        public int RaceCompetitorId {get; set;}
        [DataMember(Name="ec")]
        public int EventCompetitorId {get; set;}
        [DataMember(Name="cn")]
        public string CompetitorNumber {get; set;}
        [DataMember(Name="cna")]
        public string CompetitorName { get; set; }
        [DataMember(Name="cc")]
        public string ClassCode {get; set;}
        [DataMember(Name="kn")]
        public string KartNumber {get; set;}

        [DataMember(Name = "kid")]
        public int? KartId { get; set; }

        [DataMember(Name="pid")]
        public long LapPassingId {get; set;}
        [DataMember(Name="ns")]
        public int NumberOfSplits {get; set; }

        [DataMember(Name="ln")]
        public int LapNumber {get; set;}
        /// <summary>
        /// LapTime always has a value, while RaceTime and EstimatedRaceTime are nullable and may be
        /// absent.
        /// </summary>
        [DataMember(Name="lt")]
        public TimeStamp LapTime {get; set;}
        [DataMember(Name="rt")]
        public TimeStamp? RaceTime {get; set;}
        [DataMember(Name="ert")]
        public TimeStamp? EstimatedRaceTime {get; set;}
        [DataMember(Name="sts")]
        public LapStatus Status { get; set; }
        [DataMember(Name="sc")]
        public LapSource Source { get; set; } 
        [DataMember(Name="tx")]
        public int TransponderId {get; set; }
        [DataMember(Name="ltx")]
        public int TransponderLongNumber {get; set;}
        /// <summary>
        /// Each split may be null; nothing here ties the array's length to NumberOfSplits or to
        /// LoopInfo.
        /// </summary>
        [DataMember(Name="st")]
        public TimeStamp?[] Splits {get;set; }

        [DataMember(Name="c")]
        public bool IsComplete { get; set; }
        [DataMember(Name = "u")]
        public bool IsUnassigned { get; set; }
        
        [DataMember(Name="h")]
        public short Hits {get; set; }

        [DataMember(Name="sig")]
        public double Signal {get; set; }

        [DataMember(Name="li")]
        public SplitLoopInfo[] LoopInfo {get;set; }

        [DataMember(Name="ps")]
        public LapPitStatus PitStatus {get; set; }

        /// <summary>
        /// The primary timestamps are non-nullable, the latest and fallback ones are nullable, and
        /// DidFallback is a separate flag that nothing here derives from them.
        /// </summary>
        [DataMember(Name="ts")]
        public TimeStamp PrimaryTimestamp {get; set; }
        [DataMember(Name="rts")]
        public RawTimeStamp PrimaryRawTimestamp {get; set; }

        [DataMember(Name="fb")]
        public bool DidFallback {get; set; }
        [DataMember(Name="lrt")]
        public RawTimeStamp? LatestRawTimestamp {get; set; }
        [DataMember(Name="ats")]
        public TimeStamp? FallbackTimestamp {get; set; }
        [DataMember(Name="rats")]
        public RawTimeStamp? FallbackRawTimestamp {get; set; }
        [DataMember(Name="alt")]
        public TimeStamp? FallbackLaptime {get; set; }

        [DataMember(Name="aid")]
        public long AuxInputId {get; set; }
        [DataMember(Name="lb")]
        public bool LowBattery {get; set; }
        [DataMember(Name="ls")]
        public bool LowTxSignal {get; set; }
        [DataMember(Name="cf")]
        public bool ChequeredFlag { get; set; }
        [DataMember(Name="yf")]
        public bool IsYellowFlag { get; set; }
        [DataMember(Name="ml")]
        public bool IsPossibleMissedLap { get; set; }
        [DataMember(Name="dl")]
        public bool PossibleDoubleLap { get; set; }
        [DataMember(Name="ff")]
        public bool IsFinalFormationLap { get; set; }
        [DataMember(Name="aif")]
        public AuxInputFlag AuxFlags { get; set; }

        [DataMember(Name="td")]
        public bool LapTimeDisallowed { get; set; }
    }

   

    /// <summary>
    /// Immutable per-loop detail: every value is fixed by the constructor, and the properties have
    /// no setters.
    /// </summary>
    public class SplitLoopInfo
    {
        public SplitLoopInfo(string loop, TimeStamp? timestamp, TimeStamp? sectorTime, short hits, double signal)
        {
            Loop = loop;
            Timestamp = timestamp;
            SectorTime = sectorTime;
            Hits = hits;
            Signal = signal;
        }

        public string Loop {get;}
        public TimeStamp? Timestamp {get;}
        public TimeStamp? SectorTime {get;}
        public short Hits {get;}
        public double Signal {get;}
    }
}
