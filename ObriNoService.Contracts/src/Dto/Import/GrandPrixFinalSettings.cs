/*
 * Holds grand prix final-stage settings as three parallel sets of count, capacity and duration for
 * quarter-finals, semi-finals and finals, plus a grid calculation type and shared session
 * settings.
 */
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto.Template;

namespace ObriNoService.Contracts.Dto.Import
{
    public class GrandPrixFinalSettings
    {
        public int NumberOfQuarterFinals { get; set; }

        public int MaxPerQuarterFinal { get; set; }

        public string QuarterFinalDuration { get; set; }

        public int NumberOfSemiFinals { get; set; }

        public int MaxPerSemiFinal { get; set; }

        public string SemiFinalDuration { get; set; }

        public int NumberOfFinals { get; set; }

        public int MaxPerFinal { get; set; }

        public string FinalDuration { get; set; }

        public GrandPrixGridCalculationType FinalGridCalculationType { get; set; }

        /// <summary>
        /// The championship points scheme ids are nullable, so a stage can carry no scheme id, and
        /// null stays distinct from 0.
        /// </summary>
        public int? QuarterFinalChampPointsId { get; set; }

        public int? SemiFinalChampPointsId { get; set; }

        public int? FinalChampPointsId { get; set; }

        public SessionSettingsInfo Settings { get; set; }

    }
}
