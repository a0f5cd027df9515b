using System;

namespace ObriNo.Core.Infrastructure
{
    /// <summary>
    /// The clock, so code that depends on it can be given another one.
    /// </summary>
    public interface ISystemTime
    {
        DateTime UtcTime { get; }

        DateTime LocalTime { get; }
    }
}
