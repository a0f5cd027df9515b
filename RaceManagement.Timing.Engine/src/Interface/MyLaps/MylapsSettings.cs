/*
 * Maps a decoder noise reading onto a three-level loop quality scale.
 */
namespace RaceManagement.Timing.Engine.Interface.MyLaps
{
    using System.Reactive.Subjects;

    using ObriNo.Core;
    using ObriNo.Core.Infrastructure.Logging;
    using ObriNo.Core.Model;

    using log4net.Appender;

    public static class MylapsSettings
    {
        /// <summary>
        /// Noise from 30 to 60 inclusive is Medium, above 60 is Poor, and anything below 30 is
        /// Good; 60 gives Medium, 61 gives Poor.
        /// </summary>
        public static LoopQuality CalculateLoopQuality(int noise)
        {
            if (noise >= 30 && noise <= 60)
            {
                return LoopQuality.Medium;
            }

            if (noise > 60)
            {
                return LoopQuality.Poor;
            }

            return LoopQuality.Good;
        }
    }
}
