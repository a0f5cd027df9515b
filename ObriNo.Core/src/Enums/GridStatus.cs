namespace ObriNo.Core.Enums
{
    /// <summary>
    /// Where a competitor runs compared with its grid position. None means no grid or not yet
    /// known.
    /// </summary>
    public enum GridStatus
    {
        None = 0,
        InPosition = 1,
        MovedUp = 2,
        MovedDown = 3
    }
}
