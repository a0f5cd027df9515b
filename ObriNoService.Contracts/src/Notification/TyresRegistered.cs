/*
 * Notification payload with a constant Key, session and race competitor ids, and a TyreTypeInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class TyresRegistered
    {
        public const string Key = "N_TYREREG";

        public int SessionId { get; set; }
        public int RaceCompetitorId { get; set; }
        public TyreTypeInfo TyreType { get; set; }
    }
}
