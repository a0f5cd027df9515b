/*
 * Notification payload with a constant Key, carrying an array of competitor groups for one event
 * and race class.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class CompetitorGroupsChanged
    {
        public const string Key = "N_COMPGRPSCHG";

        public int EventId { get; set; }

        public int RaceClassId { get; set; }

        public CompetitorGroupInfo[] Groups { get; set; }
    }
}
