/*
 * Snapshot of one competitor's standing in a race result: identity and class, lap counts, race and
 * lap times, best-lap and sector flags, pit stops, grid data and display colours. It is marked for
 * both data-contract and classic serialization and has no behaviour of its own. Times use the
 * TimeStamp model type, and the nullable ones may be left empty when no value is held.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// In the debugger, shows number, name, position, lap count, race time and best lap, both at
    /// thousandths precision. Only the debugger evaluates this string, and it has no effect on
    /// serialization.
    /// </summary>
    [DebuggerDisplay("{CompetitorNumber} {CompetitorName} p{Position} {NumberOfLaps}L rt:{RaceTime.ToString(TimeStamp.Precision.Thousandths)} bl:{BestLaptime.ToString(TimeStamp.Precision.Thousandths)}")]
    [DataContract]
    [Serializable]
    public class ResultCompetitorInfo
    {
        /// <summary>
        /// The data-contract serializer writes only properties marked DataMember, so a new property
        /// needs this attribute to be sent.
        /// </summary>
        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public int Position { get; set; }

        [DataMember]
        public string CompetitorClass { get; set; }
        [DataMember]
        public int CompetitorClassId { get; set; }

        [DataMember]
        public string CompetitorName { get; set; }

        [DataMember]
        public string CompetitorNumber { get; set; }

        [DataMember]
        public int RaceCompetitorId { get; set; }

        [DataMember]
        public int EventCompetitorId { get; set; }

        [DataMember]
        public int TransponderNumber { get; set; }

        [DataMember]
        public string DriverName { get; set; }

        [DataMember]
        public string CompetitorSubClass { get; set; }

        /// <summary>
        /// Each kart entry is an unnamed triple read as Item1 to Item3, so whoever fills it and
        /// whoever reads it must agree on the order of the int and the two strings.
        /// </summary>
        [DataMember]
        public Tuple<int, string, string>[] Karts { get; set; }

        [DataMember]
        public bool KartUnassigned { get; set; }

        /// <summary>
        /// NumberOfLaps, RaceLapNumber and LapAdjustment are short, so values above 32767 do not
        /// fit.
        /// </summary>
        [DataMember]
        public short NumberOfLaps { get; set; }

        [DataMember]
        public short RaceLapNumber { get; set; }

        [DataMember]
        public short LapAdjustment { get; set; }

        [DataMember]
        public TimeStamp LastLapTimestamp { get; set; }

        [DataMember]
        public TimeStamp LastLaptime { get; set; }

        [DataMember]
        public TimeStamp RaceTime { get; set; }

        [DataMember]
        public TimeStamp BestLaptime { get; set; }

        [DataMember]
        public short BestLapNumber { get; set; }

        [DataMember]
        public TimeStamp BestLapTimestamp { get; set; }

        [DataMember]
        public bool IsCurrentLapPBestLap { get; set; }

        [DataMember]
        public bool IsBestLapInRace { get; set; }

        [DataMember]
        public bool IsCurrentLapNewRecord { get; set; }

        [DataMember]
        public bool IsBestLapNewRecord { get; set; }

        [DataMember]
        public bool Seen { get; set; }

        [DataMember]
        public bool InPit { get; set; }

        [DataMember]
        public bool HasRetired { get; set; }

        /// <summary>
        /// GridPosition is a short, while ClassGridPosition is a nullable int that may be null when
        /// no class position is set.
        /// </summary>
        [DataMember]
        public short GridPosition { get; set; }

        [DataMember]
        public int? ClassGridPosition { get; set; }

        [DataMember]
        public string ClassGridAlignment { get; set; }

        [DataMember]
        public string GridAlignment { get; set; }

        [DataMember]
        public GridStatus GridStatus { get; set; }

        [DataMember]
        public int PositionChange { get; set; }

        /// <summary>
        /// The average, second-best and third-best lap times may be null, so readers must check
        /// them before use.
        /// </summary>
        [DataMember]
        public TimeStamp ? AverageLapTime { get; set; }

        [DataMember]
        public TimeStamp ? SecondBestLapTime { get; set; }

        [DataMember]
        public TimeStamp ? ThirdBestLapTime { get; set; }

        [DataMember]
        public string Gap { get; set; }

        [DataMember]
        public string Behind { get; set; }

        /// <summary>
        /// Each of the three sectors pairs a nullable split with two independent flags, and nothing
        /// in this class keeps the flags consistent with the times.
        /// </summary>
        [DataMember]
        public TimeStamp ? Split1 { get; set; }

        [DataMember]
        public bool IsBestSector1 { get; set; }

        [DataMember]
        public bool IsPBestSector1 { get; set; }

        [DataMember]
        public TimeStamp ? Split2 { get; set; }

        [DataMember]
        public bool IsBestSector2 { get; set; }

        [DataMember]
        public bool IsPBestSector2 { get; set; }

        [DataMember]
        public TimeStamp ? Split3 { get; set; }

        [DataMember]
        public bool IsBestSector3 { get; set; }

        [DataMember]
        public bool IsPBestSector3 { get; set; }

        [DataMember]
        public bool TakenChequeredFlag { get; set; }

        [DataMember]
        public bool OnCurrentLap { get; set; }

        [DataMember]
        public bool IsUnmappedTx { get; set; }

        [DataMember]
        public bool IsKartCompetitor { get; set; }

        [DataMember]
        public bool IsLowBattery { get; set; }

        [DataMember]
        public TimeStamp? StartTimeOffset { get; set; }

        [DataMember]
        public string Duration { get; set; }

        [DataMember]
        public TimeStamp TimeGainLossToNext { get; set; }

        [DataMember]
        public TyreType TyreType { get; set; }

        [DataMember]
        public string CountryCode { get; set; }

        [DataMember]
        public int NumberOfStops { get; set; }

        [DataMember]
        public TimeStamp LastStopDuration { get; set; }

        [DataMember]
        public TimeStamp LastPitEntryRaceTime { get; set; }

        [DataMember]
        public TimeStamp LastPitExitRaceTime { get; set; }

        [DataMember]
        public short LastPitLapNumber { get; set; }

        [DataMember]
        public string KartNumber { get; set; }

        [DataMember]
        public bool LowTxSignal { get; set; }

        /// <summary>
        /// Colours are plain strings, and their format is not checked here.
        /// </summary>
        [DataMember]
        public string NumberBgColour { get; set; }

        [DataMember]
        public string NumberFgColour { get; set; }

        [DataMember]
        public string GroupCode { get; set; }

        [DataMember]
        public bool IsMember { get; set; }

        [DataMember]
        public TimeStamp EstimatedLaptime { get; set; }

        [DataMember]
        public TimeStamp OverdueThreshold { get; set; }

        /// <summary>
        /// Each best sector time is paired with a lap number. Both are nullable and should be read
        /// together.
        /// </summary>
        [DataMember]
        public TimeStamp? BestSector1Time { get; set; }

        [DataMember]
        public int? BestSector1Lap { get; set; }

        [DataMember]
        public TimeStamp? BestSector2Time { get; set; }

        [DataMember]
        public int? BestSector2Lap { get; set; }

        [DataMember]
        public TimeStamp? BestSector3Time { get; set; }

        [DataMember]
        public int? BestSector3Lap { get; set; }
    }
}
