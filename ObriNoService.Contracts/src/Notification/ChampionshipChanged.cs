/*
 * Message holding an event id and two championship ids, from and to, tagged by a constant Key
 * string.
 */
namespace ObriNoService.Contracts.Notification
{
    public class ChampionshipChanged
    {
        public const string Key = "N_CHAMPCHGD";

        public int EventId { get; set; }
        public int FromChampionshipId { get; set; }
        public int ToChampionshipId { get; set; }
    }
}
