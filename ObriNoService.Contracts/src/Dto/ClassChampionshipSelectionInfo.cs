/*
 * Pairs a race class id with a championship id that may be null.
 */
namespace ObriNoService.Contracts.Dto
{
    public class ClassChampionshipSelectionInfo
    {
        public int RaceClassId {get; set;}
        public int? ChampionshipId {get; set;}
    }
}
