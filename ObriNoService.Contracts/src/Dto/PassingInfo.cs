using System;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// A passing of a loop. RaceCompetitorId is the negated transponder when no competitor is
    /// matched.
    /// </summary>
    public class PassingInfo
    {
        public long Id { get; set; }
        public int SessionId { get; set; }
        public int PassingNumber { get; set; }
        public int Transponder { get; set; }
        public int DisplayTransponder { get; set; }
        public TimeStamp Timestamp { get; set; }
        public RawTimeStamp RawTimestamp { get; set; }
        public DateTime? Time { get; set; }
        public short Hits { get; set; }
        public double Signal { get; set; }
        public int RaceCompetitorId { get; set; }
        public string RaceCompetitorNumber { get; set; }
        public string RaceCompetitorName { get; set; }
        public PassingStatus Status { get; set; }
        public PassingSource Source { get; set; }
        public bool IsStart { get; set; }
        public bool IsFinish { get; set; }
        public bool LowBattery { get; set; }
        /// <summary>
        /// False for a passing the decoder sent again.
        /// </summary>
        public bool IsLive { get; set; }
        public bool IsYellowFlag { get; set; }
        public bool LapTimeDisallowed { get; set; }
    }
}
