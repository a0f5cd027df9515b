using System;

namespace ObriNo.Core.UI.Infrastructure
{
    /// <summary>
    /// Runs work on the UI thread.
    /// </summary>
    public interface IDispatcher
    {
        /// <summary>
        /// Runs the action on the UI thread and waits for it.
        /// </summary>
        void Send(Action action);
    }
}
