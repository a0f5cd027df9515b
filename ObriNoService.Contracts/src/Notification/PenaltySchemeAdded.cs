/*
 * Notification payload with a constant Key, a penalty scheme id and its PenaltySchemeInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class PenaltySchemeAdded
    {
        public const string Key = "N_ADDPENSCHM";

        public int PenaltySchemeId { get; set; }
        public PenaltySchemeInfo NewPenaltySchemeInfo { get; set; }
    }
}
