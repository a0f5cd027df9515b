/*
 * Process monitoring contract: Attach takes an executable and path, while Detach takes only the
 * executable. It also offers ShutDown, DetachAll, and observable startup messages and ProcessState
 * changes.
 */
using System;

namespace ObriNo.UI.Infrastructure
{
    public interface IProcessMonitor
    {
        IObservable<string> StartupMessages { get; }

        IObservable<ProcessState> StateChanged { get; }

        void Attach(string processExecutable, string processPath);
        void Detach(string processExecutable);

        void ShutDown();

        void DetachAll();
    }
}
