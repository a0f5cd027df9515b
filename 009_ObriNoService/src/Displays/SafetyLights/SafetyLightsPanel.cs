// Stand-in for the track's safety lights panel (a device): it drives no lights and only reports
// itself as enabled or disabled.
using System;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ObriNo.Core.Enums;

namespace ObriNoService.Displays.SafetyLights
{
    public class SafetyLightsPanel : ISafetyLightsDisplay
    {
        private readonly BehaviorSubject<string> _stateChanged = new BehaviorSubject<string>("disabled");
        private bool _enabled;

        public SafetyLightDisplayType DisplayType { get; set; }

        public string ConnectionString { get; set; }

        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                _stateChanged.OnNext(value ? "enabled" : "disabled");
            }
        }

        public bool CanEnable { get; set; }

        public string Name { get; set; }

        public IObservable<string> State { get { return _stateChanged; } }

        public string LastError { get; private set; }

        public string ConnectionDetails { get { return ConnectionString; } }

        public void SetLight(int flagPointId, SafetyLightState state)
        {
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public Task Test(TimeSpan delay)
        {
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            _stateChanged.Dispose();
        }
    }
}
