/*
 * Pairs a tiebreak id with the MergeTiebreakApplication it applies to.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto.Template
{
    public class MergeTiebreakTemplateInfo
    {
        public int TiebreakId { get; set; }
        public MergeTiebreakApplication AppliesTo { get; set; }
    }
}
