/*
 * Timing event: transponder instance, id and name, the lap line, and a nested absolute time paired
 * with a timestamp id.
 */
using Newtonsoft.Json;

namespace RaceManagement.Timing.Engine.Interface.LapSnapper.Messages
{
    public class TimeEvent : LapSnapperResponseMessage
    {
        [JsonConstructor]
        public TimeEvent() { }

        public AbsoluteTimeInfo AbsoluteTime { get; set; }
        public int TransponderInstance { get; set; }
        public int TransponderID { get; set; }
        public string TransponderName { get; set; }
        public int LapLine { get; set; }

        public class AbsoluteTimeInfo
        {
            [JsonConstructor]
            public AbsoluteTimeInfo() { }

            public long AbsoluteTime { get; set; }
            public int TimeStampID { get; set; }
        }
    }
}
