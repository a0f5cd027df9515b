namespace ObriNoService
{
    /// <summary>
    /// Builds and syncs session grids in the background as sessions change state; it works from
    /// its messenger subscriptions alone.
    /// </summary>
    public interface IGridProcessor
    {
    }
}
