/*
 * Supplies the Rx IScheduler through an interface.
 */
using System.Reactive.Concurrency;

namespace RaceManagement.Core.Rx
{
    public interface ITaskPoolSchedulerWrapper
    {
        IScheduler Scheduler { get; }
    }
}
