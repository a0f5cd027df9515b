/*
 * Gives the units a maintenance service interval is counted in, or None.
 */
namespace RaceManagement.Core.Model.Maintenance
{
    public enum ServiceIntervalType
    {
        None,
        Laps,
        Hours
    }

}
