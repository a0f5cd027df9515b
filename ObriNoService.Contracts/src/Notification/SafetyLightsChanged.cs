/*
 * Notification payload with a constant Key and an array of SafetyLightInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Notification
{
    public class SafetyLightsChanged
    {
        public const string Key = "N_SFTLTSCHG";

        public SafetyLightInfo[] Lights { get; set; }
    }
}
