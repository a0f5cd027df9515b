using System;

namespace RaceManagement.Timing.Engine.Model
{
    /// <summary>
    /// The clock the engine and session timer read, so a test can hand them a clock of its own.
    /// </summary>
    public interface ICurrentTime
    {
        DateTime Now { get; }

        DateTime UtcNow { get; }
    }
}
