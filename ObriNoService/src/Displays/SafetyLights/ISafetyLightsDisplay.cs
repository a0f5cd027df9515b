using ObriNo.Core.Enums;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Displays.SafetyLights
{
    /// <summary>
    /// The track's safety lights panel, reached through ConnectionString.
    /// </summary>
    public interface ISafetyLightsDisplay : IDisplay
    {
        SafetyLightDisplayType DisplayType { get; set; }

        string ConnectionString { get; set; }

        void SetLight(int flagPointId, SafetyLightState state);
    }
}
