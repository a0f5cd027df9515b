using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// One lap of a session with the competitors' laps on it.
    /// </summary>
    public class LapInfo
    {
        public int Sequence { get; set; }
        public int LapNumber { get; set; }
        public string LapCode { get; set; }
        public LapStatus LapStatus { get; set; }
        public bool IsFinalFormationLap { get; set; }
        public CompetitorLapInfo[] CompetitorLaps { get; set; }
    }
}
