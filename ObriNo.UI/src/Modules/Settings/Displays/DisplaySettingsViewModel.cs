/*
 * Gathers the display-related settings sub-screens into one settings page backed by the timing
 * service. The constructor builds each child view model and gives six of them the private Save
 * method as a delegate, and four also get Test, so children send their edits through this class
 * instead of reaching the service themselves. On activation the page fetches the current display
 * settings once and hands each section to its child. Service exceptions are swallowed: a failed
 * load leaves the children as they were, a failed save returns an unsuccessful response, and a
 * failed test does nothing.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Displays;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings.Displays
{
    public class DisplaySettingsViewModel : ScreenEx, ISettingsViewModel
    {
        readonly ITimingServiceClient _timingServiceClient;
        SingleLineDisplayViewModel _singleLineDisplay;
        MultiLineDisplaysViewModel _multiLineDisplays;
        EflagDisplayViewModel _eflagDisplay;
        LiveTimingDisplayViewModel _liveTimingDisplay;
        GeneralDisplaySettingsViewModel _generalSettings;
        FlagPointSettingsViewModel _flagPointSettings;
        RMonitorDisplaySettingsViewModel _rMonitorSettings;

        public int Order => 80;

        public bool Show => true;

        public DisplaySettingsViewModel(ITimingServiceClient timingServiceClient,
            ITimingSettings timingSettings,
            ISerialPortMonitor serialPortMonitor,
            IDispatcherScheduler dispatcherScheduler,
            ILogger logger)
        {
            _timingServiceClient = timingServiceClient;
            DisplayName = "Displays";
            // Besides the delegates, the single-line display is the only child that also gets the
            // service client, scheduler and logger directly.
            SingleLineDisplay = new SingleLineDisplayViewModel(serialPortMonitor, timingServiceClient, dispatcherScheduler, logger)
            {
                SaveFunc = Save,
                TestFunc = Test
            };
            MultiLineDisplay = new MultiLineDisplaysViewModel
            {
                SaveFunc = Save,
                TestFunc = Test
            };
            EflagDisplay = new EflagDisplayViewModel(serialPortMonitor)
            {
                SaveFunc = Save,
                TestFunc = Test
            };
            LiveTimingDisplay = new LiveTimingDisplayViewModel
            {
                SaveFunc = Save,
                TestFunc = Test
            };
            
            // General settings get no delegates; they work from timingSettings, and their
            // Initialise later takes no service data.
            GeneralSettings = new GeneralDisplaySettingsViewModel(timingSettings);

            // Flag points and RMonitor can save but are given no Test delegate.
            FlagPointSettings = new FlagPointSettingsViewModel
            {
                SaveFunc = Save
            };

            RMonitorSettings = new RMonitorDisplaySettingsViewModel()
            {
                SaveFunc = Save
            };
        }

        

        /// <summary>
        /// Each setter goes through Set, which stores the value and raises change notification so
        /// bound views refresh when a child is replaced.
        /// </summary>
        public SingleLineDisplayViewModel SingleLineDisplay
        {
            get => _singleLineDisplay;
            set => Set(ref _singleLineDisplay, value);
        }

        public MultiLineDisplaysViewModel MultiLineDisplay
        {
            get => _multiLineDisplays;
            set => Set(ref _multiLineDisplays, value);
        }

        public EflagDisplayViewModel EflagDisplay
        {
            get => _eflagDisplay;
            set => Set(ref _eflagDisplay, value);
        }

        public LiveTimingDisplayViewModel LiveTimingDisplay
        {
            get => _liveTimingDisplay;
            set => Set(ref _liveTimingDisplay, value);
        }

        public GeneralDisplaySettingsViewModel GeneralSettings
        {
            get => _generalSettings;
            set => Set(ref _generalSettings, value);
        }

        public FlagPointSettingsViewModel FlagPointSettings
        {
            get => _flagPointSettings;
            set => Set(ref _flagPointSettings, value);
        }

        public RMonitorDisplaySettingsViewModel RMonitorSettings
        {
            get => _rMonitorSettings;
            set => Set(ref _rMonitorSettings, value);
        }

        /// <summary>
        /// base.OnActivate runs only after the fetch has completed or thrown, because it follows
        /// the await.
        /// </summary>
        protected override async void OnActivate()
        {
            try
            {
                var result = await _timingServiceClient.GetDisplaySettings();
                // When Success is false, no child is initialised and each keeps whatever state it
                // already had.
                if (result.Success)
                {
                    SingleLineDisplay.Initialise(result.DisplaySettings.SingleLineDisplay);
                    MultiLineDisplay.Initialise(result.DisplaySettings.MultiLineDisplay);
                    EflagDisplay.Initialise(result.DisplaySettings.EflagDisplay);
                    LiveTimingDisplay.Initialise(result.DisplaySettings.LiveTiming);
                    GeneralSettings.Initialise();
                    // Flag points and safety lights come from two separate sections of the
                    // response but go to the one child.
                    FlagPointSettings.Initialize(result.DisplaySettings.FlagPoints, result.DisplaySettings.SafetyLights);
                    RMonitorSettings.Initialise(result.DisplaySettings.RMonitorDisplay);
                }
            }
            catch (Exception)
            {
            }

            base.OnActivate();
        }

        /// <summary>
        /// The parameters match UpdateDisplaySettings one for one, so a child calling SaveFunc must
        /// supply every section, not only its own.
        /// </summary>
        async Task<UpdateDisplaySettingsArgs.Response> Save(
            SingleLineDisplaySettings sld,
            MultiLineDisplaySettings[] mld,
            LiveTimingDisplaySettings lt,
            EflagDisplaySettings ef,
            SafetyLightDisplaySettings sls,
            FlagPointInfo[] flagPoints,
            RMonitorDisplaySettings rMonitorSettings)
        {
            try
            {
                return await _timingServiceClient.UpdateDisplaySettings(sld, mld, lt, ef, sls, flagPoints, rMonitorSettings);
            }
            catch (Exception)
            {
                // Turning exceptions into Success = false lets callers check one flag for both
                // service-reported and connection failures.
                return new UpdateDisplaySettingsArgs.Response{Success = false};
            }
        }

        /// <summary>
        /// Sends a test request for the given display id; any exception is dropped, so the caller
        /// gets no signal of failure.
        /// </summary>
        async Task Test(int displayId)
        {
            try
            {
                await _timingServiceClient.TestDisplay(displayId);
            }
            catch (Exception)
            {
            }

        }
    }
}
