/*
 * Describes a track: code, name, length, grid type text, two lap-line flags, an optional minimum
 * lap time, circuit map and its flag points.
 */
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Dto
{
    public class TrackInfo
    {
        public int TrackId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public int Length { get; set; }
        public string GridType { get; set; }
        public bool ShortcutOnFirstLap { get; set; }
        public bool StartLineAfterLoop { get; set; }
        /// <summary>
        /// Nullable, so a track without a minimum lap time differs from one with zero.
        /// </summary>
        public TimeStamp? MinimumLaptime { get; set; }
        public string CircuitMap { get; set; }

        public TrackFlagPointInfo[] FlagPoints { get; set; }
    }
}
