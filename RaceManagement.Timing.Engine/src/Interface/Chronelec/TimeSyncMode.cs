/*
 * Chooses how time synchronisation is done: none, by hardware or by software.
 */
namespace RaceManagement.Timing.Engine.Interface.Chronelec
{
    public enum TimeSyncMode
    {
        None,
        Hardware,
        Software,
    }
}
