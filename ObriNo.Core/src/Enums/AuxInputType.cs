namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Channel an auxiliary input came in on; the members match the engine's AuxChannel.
    /// </summary>
    public enum AuxInputType
    {
        None = 0,
        PhotocellCell1 = 1,
        PhotocellCell2 = 2,
        Manual = 3,
        TimeSync = 4
    }
}
