using System;
using System.IO.Ports;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace ObriNo.UI.Infrastructure
{
    /// <summary>
    /// Looks at the machine's serial ports every few seconds and publishes their names, sorted,
    /// whenever the set changes; a new subscriber gets the last set at once.
    /// </summary>
    public class SerialPortMonitor : ISerialPortMonitor
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
        private readonly BehaviorSubject<string[]> _availablePorts = new BehaviorSubject<string[]>(new string[0]);
        private IDisposable _polling;

        public IObservable<string[]> AvailablePorts => _availablePorts;

        public void Initialize()
        {
            if (_polling != null)
            {
                return;
            }

            _polling = Observable.Timer(TimeSpan.Zero, PollInterval)
                .Select(_ => GetPortNames())
                .DistinctUntilChanged(ports => string.Join(",", ports))
                .Subscribe(_availablePorts.OnNext);
        }

        public void Dispose()
        {
            _polling?.Dispose();
            _polling = null;
        }

        private static string[] GetPortNames()
        {
            try
            {
                return SerialPort.GetPortNames().Distinct().OrderBy(p => p).ToArray();
            }
            catch (Exception)
            {
                return new string[0];
            }
        }
    }
}
