/*
 * Disposable monitor with an Initialize method and an observable of string arrays for available
 * ports.
 */
using System;

namespace ObriNo.UI.Infrastructure
{
    public interface ISerialPortMonitor : IDisposable
    {
        IObservable<string[]> AvailablePorts { get; }

        void Initialize();
    }
}
