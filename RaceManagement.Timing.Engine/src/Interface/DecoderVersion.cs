/*
 * Mutable value describing a decoder's type, version, device id and firmware details. FirmwareDate
 * and FirmwareTime are stored separately, so a full build moment needs both.
 */
using System;

namespace RaceManagement.Timing.Engine.Interface
{
    public struct DecoderVersion
    {
        public string DecoderType { get; set; }
        public string Version { get; set; }

        public string DeviceId { get; set; }
        public DateTime FirmwareDate { get; set; }
        public TimeSpan FirmwareTime { get; set; }
        public string FirmwareVersion { get; set; }
        public string FirmwareRevision { get; set; }
    }
}
