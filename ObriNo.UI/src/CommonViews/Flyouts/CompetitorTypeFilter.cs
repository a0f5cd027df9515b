namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Which competitors of an event to list; All is no championship, so the whole event's
    /// competitors are listed.
    /// </summary>
    public enum CompetitorTypeFilter
    {
        All = 0
    }
}
