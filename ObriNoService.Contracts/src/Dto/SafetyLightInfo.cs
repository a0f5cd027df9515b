/*
 * Describes one safety light at a flag point: its sequence, ids, code and name, point type, timing
 * sector and state, plus an unconfirmed flag.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    public class SafetyLightInfo
    {
        public int Sequence { get; set; }
        public int FlagPointId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public FlagPointType FlagPointType { get; set; }
        public int TimingSector { get; set; }
        public SafetyLightState State { get; set; }
        public bool StateUnconfirmed { get; set; }
    }
}
