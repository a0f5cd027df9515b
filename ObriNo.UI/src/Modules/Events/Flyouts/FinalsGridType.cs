namespace ObriNo.UI.Modules.Events.Flyouts
{
    /// <summary>
    /// The grid type of a heat event's finals; None means the import sets up no finals.
    /// </summary>
    public enum FinalsGridType
    {
        None = 0
    }
}
