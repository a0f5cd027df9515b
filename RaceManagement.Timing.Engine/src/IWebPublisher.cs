/*
 * Contract for a named publisher that can be enabled, started with a log directory and stopped. It
 * reports its state as a string stream and keeps the last error and warning as settable text.
 */
using System;

namespace RaceManagement.Timing.Engine
{
    public interface IWebPublisher: IDisposable
    {
        bool Enabled { get; set; }
        string Name { get; set; }
        string UrlOverride { get; set; }
        IObservable<string> State { get; }
        string LastError { get; set; }
        string LastWarning { get; set; }
        string ConnectionDetails { get; }
        void Start(string logDirectory);
        void Stop();
    }
}
