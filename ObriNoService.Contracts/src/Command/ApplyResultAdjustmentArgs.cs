/*
 * Sends per-competitor overrides for a session result. The nullable fields can each be left unset,
 * while the plain flags always go with a value. The reply carries no fields of its own.
 */
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Command
{
    public class ApplyResultAdjustmentArgs : CommandArgsBase<ApplyResultAdjustmentArgs.Response>
    {
        public static readonly string Command = "ADJREST";

        public class Response : CommandResponseBase
        {
            public override string CommandId => ApplyResultAdjustmentArgs.Command;
        }

        public int SessionId { get; set; }
        public int RaceCompetitorId { get; set; }
        /// <summary>
        /// Position and laps are nullable shorts, so unset differs from 0.
        /// </summary>
        public short? AdjustedPosition { get; set; }
        public short? AdjustedLaps { get; set; }
        public TimeStamp? AdjustedRaceTime { get; set; }
        public TimeStamp? AdjustedBestLapTime { get; set; }
        public TimeStamp? AdjustedSecondBestLapTime { get; set; }
        public double? AdjustedHeatPoints { get; set; }
        public double? AdjustedChampPoints { get; set; }
        /// <summary>
        /// These four flags are not nullable, so each is always sent, defaulting to false.
        /// </summary>
        public bool MustCountHeatPoints { get; set; }
        public bool MustCountChampPoints { get; set; }
        public bool IneligibleForChampPoints { get; set; }
        public bool IneligibleForHeatPoints { get; set; }
        /// <summary>
        /// This is nullable, so there are three states instead of a default of false.
        /// </summary>
        public bool? AdjustedStarter { get; set; }
        public bool? AdjustedFinisher { get; set; }
    }
}
