namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Kind of safety light installation a safety light display drives.
    /// </summary>
    public enum SafetyLightDisplayType
    {
    }
}
