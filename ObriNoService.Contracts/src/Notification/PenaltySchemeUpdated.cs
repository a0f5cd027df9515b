/*
 * Notification payload with a constant Key, a penalty scheme id and its PenaltySchemeInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class PenaltySchemeUpdated
    {
        public const string Key = "N_UPDPENSCHM";

        public int PenaltySchemeId { get; set; }
        public PenaltySchemeInfo PenaltyScheme { get; set; }
    }
}
