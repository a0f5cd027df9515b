/*
 * Settings for a safety lights display: the panel type and the connection string used to reach it.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto
{
    public class SafetyLightDisplaySettings : DisplayBase
    {
        public SafetyLightDisplayType DisplayType { get; set; }
        public string ConnectionString { get; set; }
    }
}
