/*
 * Carries one competitor's confirmed race result as plain settable properties with no logic or
 * validation, so whatever code fills it decides every value and how the fields agree. It groups
 * competitor identity and class, lap counts and times, grid and qualification, points, penalties,
 * karts, best sector times and pairs of original and adjusted figures. Reference-typed members
 * such as strings and arrays start as null, and numeric ones start as zero, until they are set.
 */
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Dto
{
    public class ConfirmedResultInfo
    {
        public int EventCompetitorId { get; set; }
        public int RaceCompetitorId { get; set; }
        public bool IsUnassigned { get; set; }
        public bool IsKartCompetitor { get; set; }
        /// <summary>
        /// Position, OverallPosition and FormattedPosition are set independently, and nothing here
        /// keeps the string in step with the numbers.
        /// </summary>
        public int Position { get; set; }
        public int OverallPosition { get; set; }
        public string FormattedPosition { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }

        public string CompetitorClass { get; set; }
        public int CompetitorClassId { get; set; }
        public string CompetitorSubClass { get; set; }
        public int TransponderNumber { get; set; }

        public bool Starter { get; set; }
        public bool Finisher { get; set; }
        public double FinisherCalc { get; set; }

        public short NumberOfLaps { get; set; }
        /// <summary>
        /// LapAdjustment is nullable and IsAdjusted is a separate flag, so neither is derived from
        /// the other or from NumberOfLaps.
        /// </summary>
        public short? LapAdjustment { get; set; }
        public bool IsAdjusted { get; set; }
        public TimeStamp RaceTime { get; set; }

        public TimeStamp BestLaptime { get; set; }
        public bool IsEligableForBestLap { get; set; }
        public bool IsBestLapInRace { get; set; }
        public short BestLapNumber { get; set; }
        public TimeStamp? AverageLapTime { get; set; }

        public TimeStamp? SecondBestLapTime { get; set; }
        public TimeStamp? ThirdBestLapTime { get; set; }
        public string Gap { get; set; }
        public string Split { get; set; }

        public int GridPosition { get; set; }
        public int ClassGridPosition { get; set; }
        public string ClassGridAlignment { get; set; }
        public string Qualification { get; set; }
        public TyreTypeInfo TyreType { get; set; }

        public double Points { get; set; }
        public double ChampPoints { get; set; }

        public string Penalty { get; set; }
        public string ShortPenalty { get; set; }
        public string ShortPenaltyCode { get; set; }

        /// <summary>
        /// Karts has no initializer, so readers must allow for a null array as well as an empty
        /// one.
        /// </summary>
        public KartSummaryInfo[] Karts { get; set; }
        public string KartNumber { get; set; }
        public bool KartUnassigned { get; set; }

        /// <summary>
        /// NumberOfSplits is not checked against the three BestS values, which stay nullable and
        /// carry their own IsBest flags.
        /// </summary>
        public int NumberOfSplits { get; set; }
        public TimeStamp? BestS1 { get; set; }
        public bool IsBestS1 { get; set; }
        public TimeStamp? BestS2 { get; set; }
        public bool IsBestS2 { get; set; }
        public TimeStamp? BestS3 { get; set; }
        public bool IsBestS3 { get; set; }
        /// <summary>
        /// Each Adjusted member is nullable while its Original partner is not, so a result can hold
        /// an original value with no adjustment.
        /// </summary>
        public short? AdjustedPosition { get; set; }
        public short OriginalLaps { get; set; }
        public short? AdjustedLaps { get; set; }
        public TimeStamp OriginalRaceTime { get; set; }
        public TimeStamp? AdjustedRaceTime { get; set; }
        public TimeStamp OriginalBestLapTime { get; set; }
        public TimeStamp? AdjustedBestLapTime { get; set; }
        public TimeStamp? OriginalSecondBestLapTime { get; set; }
        public TimeStamp? AdjustedSecondBestLapTime { get; set; }
        public double OriginalChampPoints { get; set; }
        public double? AdjustedChampPoints { get; set; }
        public double OriginalHeatPoints { get; set; }
        public double? AdjustedHeatPoints { get; set; }
        public bool MustCountHeatPoints { get; set; }
        public bool MustCountChampPoints { get; set; }
        public bool IneligibleForHeatPoints { get; set; }
        public bool IneligibleForChampPoints { get; set; }
        /// <summary>
        /// The nullable overrides have three states (true, false or unset) alongside the plain
        /// Starter and Finisher flags.
        /// </summary>
        public bool? StarterOverride { get; set; }
        public bool? FinisherOverride { get; set; }
        public bool IsUnconfirmedRecordLap { get; set; }
        public bool IsConfirmedRecordLap { get; set; }
        public string NumberBgColour { get; set; }
        public string NumberFgColour { get; set; }
        public bool IsMember { get; set; }
        public int NumberOfStops { get; set; }
        public string DriverName { get; set; }
        public string GroupCode { get; set; }
    }
}
