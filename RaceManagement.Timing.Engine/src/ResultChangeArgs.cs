/*
 * Two immutable value types bundle values that travel together: a current result with its race
 * state and grid flag, and three clock readings for a race.
 */
using RaceManagement.Core.Model;
using System;

namespace RaceManagement.Timing.Engine
{
    public readonly struct ResultChangeArgs
    {
        public ResultChangeArgs(CurrentResult result, RaceState state, bool showGrid)
        {
            Result = result;
            State = state;
            ShowGrid = showGrid;
        }

        public CurrentResult Result { get; }
        public RaceState State { get; }
        public bool ShowGrid { get; }
    }

    public readonly struct RaceTimeArgs
    {
        public RaceTimeArgs(TimeSpan raceTime, TimeSpan runningTime, TimeSpan timeOfDay)
        {
            // The raceTime argument is stored as TotalElapsedTime and runningTime as
            // ElapsedRunningTime, so positional arguments must keep this order.
            TotalElapsedTime = raceTime;
            ElapsedRunningTime = runningTime;
            TimeOfDay = timeOfDay;
        }

        public TimeSpan TotalElapsedTime { get; }
        public TimeSpan ElapsedRunningTime { get; }
        public TimeSpan TimeOfDay { get; }

        public override string ToString()
            => $"ET: {TotalElapsedTime},  RT: {ElapsedRunningTime}, TOD: {TimeOfDay}";
    }
}
