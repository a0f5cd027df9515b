using System;
using System.Configuration;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace ObriNoService.Displays
{
    /// <summary>
    /// Runs the results web publisher as a display: starting it starts publishing, with message
    /// logs written to the WebPublisherLogDirectory setting (none when it is not set).
    /// </summary>
    public class ResultsWebPublisherDisplay : IWebPublisherDisplay
    {
        private readonly IResultsWebPublisher _publisher;
        private readonly IDisposable _lastErrorSubscription;

        public ResultsWebPublisherDisplay(IResultsWebPublisher publisher)
        {
            _publisher = publisher;
            _lastErrorSubscription = _publisher.LastError.Subscribe(e => LastError = e);
        }

        public bool Enabled { get; set; }

        public bool CanEnable { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The publisher's state in lower case, for example "connected" or "error".
        /// </summary>
        public IObservable<string> State => _publisher.State.Select(s => s.ToString().ToLowerInvariant());

        public string LastError { get; private set; }

        public string ConnectionDetails => _publisher.ServerUrl;

        public void Start()
        {
            _publisher.Start(ConfigurationManager.AppSettings["WebPublisherLogDirectory"]);
        }

        public void Stop()
        {
            _publisher.Stop();
        }

        public Task Test(TimeSpan delay)
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _lastErrorSubscription.Dispose();
            _publisher.Dispose();
        }
    }
}
