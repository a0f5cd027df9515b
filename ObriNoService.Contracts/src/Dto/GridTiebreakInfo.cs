/*
 * Grid tiebreak with its id, name and tiebreak category.
 */
namespace ObriNoService.Contracts.Dto
{
    public class GridTiebreakInfo
    {
        public int TiebreakId { get; set; }
        public string Name { get; set; }
        public TiebreakCategoryInfo Category { get; set; }
    }
}
