/*
 * Response that carries only the common header and has no payload.
 */
using Newtonsoft.Json;

namespace RaceManagement.Timing.Engine.Interface.LapSnapper.Messages
{
    public class HeartbeatMessage : LapSnapperResponseMessage
    {
        [JsonConstructor]
        public HeartbeatMessage() {}
    }
}
