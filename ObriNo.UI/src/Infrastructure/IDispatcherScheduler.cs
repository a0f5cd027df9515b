using System.Reactive.Concurrency;

namespace ObriNo.UI.Infrastructure
{
    /// <summary>
    /// The scheduler that runs observers on the UI thread, for ObserveOn before touching bound
    /// properties.
    /// </summary>
    public interface IDispatcherScheduler : IScheduler
    {
    }
}
