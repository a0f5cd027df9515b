/*
 * Runs an action synchronously on the wrapped dispatcher's thread: inline when the caller is
 * already on it, otherwise through Invoke, which blocks until the action finishes.
 */
using System;
using System.Windows.Threading;

namespace ObriNo.Core.UI.Infrastructure
{
    /// <summary>
    /// IDispatcher over a WPF dispatcher.
    /// </summary>
    public class DispatcherWrapper : IDispatcher
    {
        private readonly Dispatcher _dispatcher;

        public DispatcherWrapper(Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public void Send(Action action)
        {
            if (_dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                _dispatcher.Invoke(action);
            }
        }
    }
}
