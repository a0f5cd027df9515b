/*
 * Merge tiebreak with its id and name.
 */
namespace ObriNoService.Contracts.Dto
{
    public class MergeTiebreakInfo
    {
        public int MergeTiebreakId { get; set; }
        public string MergeTiebreakName { get; set; }
    }
}
