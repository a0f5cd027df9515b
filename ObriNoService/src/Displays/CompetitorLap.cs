using ObriNo.Core.Model;

namespace ObriNoService.Displays
{
    /// <summary>
    /// One lap of a competitor as the web publisher sends it: the splits while the lap runs, and
    /// the lap time and standing once it is complete. Within the publisher this type is meant by
    /// CompetitorLap rather than the timing model's lap.
    /// </summary>
    public class CompetitorLap
    {
        public int LapNumber { get; set; }
        public TimeStamp? Split1Time { get; set; }
        public TimeStamp? Split2Time { get; set; }
        public TimeStamp? Split3Time { get; set; }
        public int Position { get; set; }
        public int PositionChange { get; set; }
        public TimeStamp LapTime { get; set; }
        public string Gap { get; set; }
        public string Behind { get; set; }
    }
}
