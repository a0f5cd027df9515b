/*
 * Status response holding decoder info and the system state. The nested info class is filled
 * through its parameterless JSON constructor, like the outer message.
 */
using Newtonsoft.Json;

namespace RaceManagement.Timing.Engine.Interface.LapSnapper.Messages
{
    public class ServerStatusMessage : LapSnapperResponseMessage
    {
        [JsonConstructor]
        public ServerStatusMessage() { }

        public LapSnapperDecoderInfo DecoderInfo { get; set; }

        public LapSnapperSystemState SystemState { get; set; }

        public class LapSnapperDecoderInfo
        {
            [JsonConstructor]
            public LapSnapperDecoderInfo() { }

            public LapSnapperDecoderMode DecoderMode { get; set; }
            public int ProductID { get; set; }
            public int DecoderStatus { get; set; }
            public LapSnapperDeviceType DeviceType { get; set; }
            public int VersionNumber { get; set; }
            public int DeviceID { get; set; }
        }
    }
}
