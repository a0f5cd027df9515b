/*
 * Links a class to a position within its group and, optionally, to a championship.
 */
namespace ObriNoService.Contracts.Dto.Import
{
    public class CompositeEventClassInfo
    {
        public int ClassId { get; set; }

        public int Sequence { get; set; }

        public int? ChampionshipId { get; set; }
    }
}
