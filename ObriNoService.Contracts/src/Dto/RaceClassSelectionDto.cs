/*
 * Selects one race class, optionally tied to a championship, along with its order within the
 * group.
 */
namespace ObriNoService.Contracts.Dto
{
    public class RaceClassSelectionDto
    {
        public int RaceClassId { get; set; }
        public int? ChampionshipId { get; set; }
        public int SequenceInGroup { get; set; }
    }
}
