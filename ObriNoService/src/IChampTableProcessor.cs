namespace ObriNoService
{
    /// <summary>
    /// Rebuilds championship tables in the background when results are confirmed or saved; it
    /// works from its messenger subscriptions alone.
    /// </summary>
    public interface IChampTableProcessor
    {
    }
}
