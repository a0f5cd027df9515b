/*
 * Data carrier for a loop's live status: connection, decoder details as key-value strings, noise,
 * quality, GPS flags, running state and a warning flag with text.
 */
using System.Collections.Generic;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Live status of a timing loop and its decoder.
    /// </summary>
    public class LoopInfo
    {
        public string LoopId { get; set; }
        public string LoopCode { get; set; }
        public bool IsFinish { get; set; }
        public bool Connected { get; set; }
        public string ConnectionInfo { get; set; }
        public IDictionary<string, string> DecoderInfo { get; set; }
        /// <summary>
        /// Nullable, so a missing noise reading stays distinct from 0.
        /// </summary>
        public double? Noise { get; set; }
        public LoopQualityInfo Quality { get; set; }
        public bool GpsConnected { get; set; }
        public bool GpsSynchronised { get; set; }
        public bool Running { get; set; }
        public bool RequiresStartStop { get; set; }
        /// <summary>
        /// HasLoopWarning is kept as its own flag beside the LoopWarning text.
        /// </summary>
        public bool HasLoopWarning { get; set; }
        public string LoopWarning { get; set; }
    }
}
