/*
 * Tiebreak chosen for a merge, and what it is applied to.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    public class MergeTiebreakSettingInfo
    {
        public int TiebreakId { get; set; }
        public MergeTiebreakApplication ApplyTo { get; set; }
    }
}
