/*
 * Notification payload with a constant Key, session and race competitor ids, and an array of
 * driver strings.
 */
namespace ObriNoService.Contracts.Notification
{
    public class TeamDriversChanged
    {
        public const string Key = "N_TMDRVCHG";

        public int SessionId { get; set; }
        public int RaceCompetitorId { get; set; }
        public string[] Drivers { get; set; }
    }
}
