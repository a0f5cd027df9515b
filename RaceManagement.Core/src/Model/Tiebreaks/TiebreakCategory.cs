/*
 * Classifies a tiebreak as based on lap time, on points, or on none.
 */
namespace RaceManagement.Core.Model.Tiebreaks
{
    public enum TiebreakCategory
    {
        None = 0,
        Laptime = 1,
        Points = 2
    }
}
