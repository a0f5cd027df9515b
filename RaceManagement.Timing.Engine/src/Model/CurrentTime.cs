using System;

namespace RaceManagement.Timing.Engine.Model
{
    /// <summary>
    /// The system clock behind ICurrentTime.
    /// </summary>
    public class CurrentTime : ICurrentTime
    {
        public DateTime Now => DateTime.Now;

        public DateTime UtcNow => DateTime.UtcNow;
    }
}
