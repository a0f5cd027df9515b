/*
 * Selects normal timing or arrive-and-drive mode, with Normal as the zero default.
 */
namespace RaceManagement.Timing.Engine
{
    public enum TimingMode
    {
        Normal = 0,
        ArriveAndDrive = 1,
    }
}
