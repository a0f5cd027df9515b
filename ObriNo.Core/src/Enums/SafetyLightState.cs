namespace ObriNo.Core.Enums
{
    /// <summary>
    /// State of a safety light. None means no state was requested.
    /// </summary>
    public enum SafetyLightState
    {
        None = 0
    }
}
