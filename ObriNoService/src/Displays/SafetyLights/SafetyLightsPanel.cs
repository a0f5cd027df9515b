// Stand-in for the track's safety lights panel (a device): it drives no lamps (no panel protocol is
// in the code). It records each light's state in the safety light service, which every client then
// hears, and reports itself as enabled or disabled.
using System;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using RaceManagement.Timing.Engine.SafetyLights;

namespace ObriNoService.Displays.SafetyLights
{
    public class SafetyLightsPanel : ISafetyLightsDisplay
    {
        private readonly BehaviorSubject<string> _stateChanged = new BehaviorSubject<string>("disabled");
        private readonly ISafetyLightService _safetyLightService;
        private bool _enabled;

        public SafetyLightsPanel(ISafetyLightService safetyLightService)
        {
            _safetyLightService = safetyLightService;
        }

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
            // Set by hand, not an automatic request; counted as switched, since no lamp reports back.
            _safetyLightService.SetFlagState(flagPointId, state, true, false);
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
