/*
 * Point scheme kinds numbered 0 to 5, each with a readable Description attribute.
 * BestLapInRaceBySubClass, at 5, is not next to BestLapInRace, at 2, so the ordering does not pair
 * each variant with its plain form.
 */
using System.ComponentModel;

namespace ObriNoService.Contracts.Dto
{
    public enum PointSchemeTypeInfo
    {
        [Description("Standard")]
        Standard,

        [Description("Split by sub class")]
        SplitBySubClass,

        [Description("Best lap in race")]
        BestLapInRace,

        [Description("Grid position")]
        GridPosition,

        [Description("Grid position (by sub class)")]
        GridPositionBySubClass,

        [Description("Best lap in race (by sub class)")]
        BestLapInRaceBySubClass,
    }
}
