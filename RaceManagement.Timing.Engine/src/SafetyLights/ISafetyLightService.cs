using System;
using System.Collections.Generic;
using ObriNo.Core.Enums;

namespace RaceManagement.Timing.Engine.SafetyLights
{
    /// <summary>
    /// Safety lights (flag points) of the current track and their requested states.
    /// </summary>
    public interface ISafetyLightService
    {
        IObservable<SafetyLight[]> FlagPointsChanged { get; }
        IObservable<SafetyLightStatus> SafetyLightStateChanged { get; }
        IEnumerable<SafetyLight> FlagPointStates { get; }
        void Initialize();
        void ReloadFlagPoints();
        void SetFlagState(int flagId, SafetyLightState state, bool confirmed, bool autoRequest);
    }
}
