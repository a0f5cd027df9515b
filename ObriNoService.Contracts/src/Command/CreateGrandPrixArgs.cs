/*
 * Request describing a staged event for a class and championship round: practice, heat, quarter
 * final, semi final and final stages each get counts, size limits, durations and points ids, and
 * the Response returns NewEventId.
 */
using System;
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Command
{
    public class CreateGrandPrixArgs : CommandArgsBase<CreateGrandPrixArgs.Response>
    {
        public static readonly string Command = "CRTGPEVT";

        public string EventName { get; set; }
        public DateTime ScheduledStartTime { get; set; }
        public int TrackId { get; set; }
        public int RaceClassId { get; set; }
        public int ChampionshipId { get; set; }
        public short RoundNumber { get; set; }
        public int NumberOfCompetitors { get; set; }
        /// <summary>
        /// UseTransponderMap and PublishResults are nullable bools, so they carry three states:
        /// true, false or unset.
        /// </summary>
        public bool? UseTransponderMap { get; set; }
        /// <summary>
        /// Unlike the other create requests, kart assignment and display mode here are both enums,
        /// named KartAssignmentTypeId and NumberDisplayMode.
        /// </summary>
        public KartAssignmentType KartAssignmentTypeId { get; set; }
        public bool RetainKartAcrossSessions { get; set; }
        public NumberDisplayMode NumberDisplayMode { get; set; }

        public int MaxPerPractice { get; set; }
        public string PracticeDuration { get; set; }

        public int HeatsPerDriver { get; set; }
        public int MaxPerHeat { get; set; }
        /// <summary>
        /// HeatPointsId is a required int, whereas the championship points ids for heats and later
        /// stages are nullable.
        /// </summary>
        public int HeatPointsId { get; set; }
        public int? HeatChampPointsId { get; set; }

        public int? QuarterFinalChampPointsId { get; set; }
        public int? SemiFinalChampPointsId { get; set; }
        public int? FinalChampPointsId { get; set; }

        public string HeatDuration { get; set; }

        public int NumberOfQuarterFinals { get; set; }
        /// <summary>
        /// FinalGridCalculation is a nullable enum, so a request may leave the grid method unset.
        /// </summary>
        public GrandPrixGridCalculationType? FinalGridCalculation { get; set; }
        public int MaxPerQuarterFinal { get; set; }
        public string QuarterFinalDuration { get; set; }

        public int NumberOfSemiFinals { get; set; }
        public int MaxPerSemiFinal { get; set; }
        public string SemiFinalDuration { get; set; }

        public int NumberOfFinals { get; set; }
        public int MaxPerFinal { get; set; }
        public string FinalDuration { get; set; }

        public string ExternalEventBookingId { get; set; }
        public Guid? EventImportId { get; set; }

        /// <summary>
        /// The six Num counts for heats and finals are plain ints and are zero when not sent.
        /// </summary>
        public int NumHeatResults { get; set; }
        public int NumHeatGrids { get; set; }
        public int NumHeatCompetitorResults { get; set; }
        public int NumFinalResults { get; set; }
        public int NumFinalGrids { get; set; }
        public int NumFinalCompetitorResults { get; set; }
        public bool? PublishResults { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public int NewEventId { get; set; }
        }
    }
}
