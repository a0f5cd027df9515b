/*
 * Notification payload with a constant Key, identifying a competitor within an event and race
 * class, plus an array of heat numbers.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Notification
{
    public class CompetitorAddedToHeats
    {
        /// <summary>
        /// Being const, this value is compiled into referencing assemblies, which need rebuilding
        /// if it changes.
        /// </summary>
        public const string Key = "N_ECADTOHTS";

        public int CompetitorId { get; set; }

        public int EventId { get; set; }

        public int EventCompetitorId { get; set; }

        public string CompetitorName { get; set; }

        public string CompetitorNumber { get; set; }

        public int RaceClassId { get; set; }

        public string RaceClassCode { get; set; }

        public int[] HeatNumbers { get; set; }
    }
}
