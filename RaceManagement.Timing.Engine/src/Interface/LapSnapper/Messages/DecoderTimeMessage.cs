/*
 * JSON response whose only payload is the decoder's time, held as a long in DecoderTime.
 */
using Newtonsoft.Json;

namespace RaceManagement.Timing.Engine.Interface.LapSnapper.Messages
{
    public class DecoderTimeMessage : LapSnapperResponseMessage
    {
        [JsonConstructor]
        public DecoderTimeMessage() {}

        public long DecoderTime { get; set; }
    }
}
