/*
 * Notification payload with a constant Key, one safety light's id and state, and a flag marking
 * that state as unconfirmed.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Notification
{
    public class SafetyLightChanged
    {
        public const string Key = "N_SFTLTCHG";

        public int SafetyLightId { get; set; }
        public SafetyLightState State { get; set; }
        public bool StateUnconfirmed { get; set; }
    }
}
