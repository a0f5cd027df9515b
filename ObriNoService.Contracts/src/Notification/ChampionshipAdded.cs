/*
 * Message carrying a championship id alongside a ChampionshipInfo, tagged by a constant Key
 * string.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class ChampionshipAdded
    {
        public const string Key = "N_ADDCHAMP";
        public int ChampionshipId { get; set; }
        public ChampionshipInfo NewChampionshipInfo { get; set; }
    }
}
