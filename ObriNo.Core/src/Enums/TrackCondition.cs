namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Condition of the track surface. Unknown means not recorded.
    /// </summary>
    public enum TrackCondition
    {
        Unknown = 0,
        Dry = 1
    }
}
