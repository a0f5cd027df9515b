/*
 * Notification payload with a constant Key, a race class id and its new RaceClassInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class RaceClassUpdated
    {
        public const string Key = "N_UPDCLS";

        public int RaceClassId { get; set; }
        public RaceClassInfo NewRaceClassInfo { get; set; }
    }
}
