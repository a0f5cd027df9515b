using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// Ready-made penalty of a scheme and the session types it applies to.
    /// </summary>
    public class PenaltyTemplateInfo
    {
        public int PenaltyTemplateId { get; set; }
        public string Name { get; set; }
        public int Sequence { get; set; }
        public PenaltyTypeInfo PenaltyType { get; set; }
        public string Comment { get; set; }
        public float PenaltyValue { get; set; }
        public PenaltySessionType AppliesTo { get; set; }
    }
}
