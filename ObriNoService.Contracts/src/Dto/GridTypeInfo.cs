/*
 * Grid type with its id, name and tiebreak category.
 */
namespace ObriNoService.Contracts.Dto
{
    public class GridTypeInfo
    {
        public int GridTypeId { get; set; }
        public string Name { get; set; }
        public TiebreakCategoryInfo TiebreakCategory { get; set; }
    }
}
