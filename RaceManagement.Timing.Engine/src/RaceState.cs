/*
 * Race phases with fixed values 0 to 7; NotSet is zero, the default.
 */
namespace RaceManagement.Timing.Engine
{
    public enum RaceState
    {
        NotSet = 0,
        Formation = 1,
        FalseStart = 2,
        Running = 3,
        ChequeredFlag = 4,
        Ended = 5,
        RedFlag = 6,
        RedFlagFalseStart = 7,
    }
}
