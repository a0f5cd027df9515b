using System;
using System.Threading.Tasks;

namespace RaceManagement.Timing.Engine
{
    /// <summary>
    /// A display the service drives: it can be switched on and off, started and stopped, and
    /// reports its state as text.
    /// </summary>
    public interface IDisplay : IDisposable
    {
        bool Enabled { get; set; }
        bool CanEnable { get; set; }
        string Name { get; set; }
        IObservable<string> State { get; }
        string LastError { get; }
        string ConnectionDetails { get; }

        void Start();
        void Stop();
        Task Test(TimeSpan delay);
    }
}
