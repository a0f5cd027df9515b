namespace ObriNo.Core.Enums
{
    /// <summary>
    /// How an external photocell is connected.
    /// </summary>
    public enum PhotocellConnectionType
    {
        File = 0
    }
}
