namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Which sessions a penalty of a penalty scheme applies to.
    /// </summary>
    public enum PenaltySessionType
    {
        Both = 0,
        Race = 1,
        Qualify = 2
    }
}
