/*
 * Immutable snapshot of one safety light's id, state and unconfirmed flag, published by
 * SafetyLightService when a requested state is applied.
 */
using ObriNo.Core.Enums;

namespace RaceManagement.Timing.Engine.SafetyLights {
  public class SafetyLightStatus {
    public SafetyLightStatus(int safetyLightId, SafetyLightState state, bool unconfirmed) {
      SafetyLightId = safetyLightId;
      State = state;
      StateUnconfirmed = unconfirmed;
    }

    public int SafetyLightId { get; }
    public SafetyLightState State { get; }
    public bool StateUnconfirmed { get; }
  }
}
