/*
 * Holds heat-stage settings for a grand prix import.
 */
using ObriNoService.Contracts.Dto.Template;

namespace ObriNoService.Contracts.Dto.Import
{
    public class GrandPrixHeatSettings
    {
        public int HeatsPerDriver { get; set; }

        public int MaxOnGrid { get; set; }

        /// <summary>
        /// Unlike ChampPointsId, this id is not nullable, so an unset value reads as 0.
        /// </summary>
        public int HeatPointsId { get; set; }

        public int? ChampPointsId { get; set; }

        public SessionSettingsInfo Settings { get; set; }

    }
}
