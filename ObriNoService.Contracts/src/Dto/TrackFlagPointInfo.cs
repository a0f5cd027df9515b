/*
 * One flag point on a track: id, sequence, flag point id and type, timing sector, and the flag
 * point's code and name.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    public class TrackFlagPointInfo
    {
        public int Id { get; set; }
        public int Sequence { get; set; }
        public int FlagPointId { get; set; }

        public FlagPointType FlagPointType { get; set; }
        public int TimingSector { get; set; }

        public string FlagPointCode { get; set; }
        public string FlagPointName { get; set; }
    }
}
