using System;
using System.Reactive.Concurrency;

namespace ObriNo.UI.Infrastructure
{
    /// <summary>
    /// IDispatcherScheduler over a scheduler, handing every call to it.
    /// </summary>
    public class DispatchedSchedulerWrapper : IDispatcherScheduler
    {
        private readonly IScheduler _scheduler;

        /// <summary>
        /// Any IScheduler can be passed. Calls run wherever it runs them; this type adds no
        /// dispatching of its own.
        /// </summary>
        public DispatchedSchedulerWrapper(IScheduler scheduler)
        {
            _scheduler = scheduler;
        }

        /// <summary>
        /// Time comes from the wrapped scheduler, so due times follow its clock.
        /// </summary>
        public DateTimeOffset Now => _scheduler.Now;

        public IDisposable Schedule<TState>(TState state, Func<IScheduler, TState, IDisposable> action)
        {
            return _scheduler.Schedule(state, action);
        }

        public IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
        {
            return _scheduler.Schedule(state, dueTime, action);
        }

        public IDisposable Schedule<TState>(TState state, DateTimeOffset dueTime, Func<IScheduler, TState, IDisposable> action)
        {
            return _scheduler.Schedule(state, dueTime, action);
        }
    }
}
