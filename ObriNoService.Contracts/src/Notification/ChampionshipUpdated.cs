/*
 * Same shape as ChampionshipAdded, an id plus a ChampionshipInfo, but with its own constant Key
 * string.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class ChampionshipUpdated
    {
        public const string Key = "N_UPDCHAMP";

        public int ChampionshipId { get; set; }
        public ChampionshipInfo NewChampionshipInfo { get; set; }
    }
}
