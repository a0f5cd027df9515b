/*
 * Edits the settings of a single-line display, which is driven over a serial port or, for the
 * Sigma3000Tcp model, over the network. Initialise subscribes once to the list of available serial
 * ports and to display-state notifications, moves both onto the dispatcher and asks the service
 * once to resynchronise displays. It then loads the given settings or defaults. The chosen model
 * decides whether the port or the network section is shown, and which of SelectedComPort or
 * IpAddress goes into the ComPort field when Save builds a SingleLineDisplaySettings for SaveFunc.
 * The IDataErrorInfo indexer reports the same port and address conditions that make Save skip.
 */
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using System;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Settings.Displays
{
    public class SingleLineDisplayViewModel : DisplaySettingsBase, System.ComponentModel.IDataErrorInfo
    {
        private readonly ISerialPortMonitor _serialPortMonitor;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly ILogger _logger;
        private bool _testInProgress;
        private string _selectedComPort;
        private EnumItemViewModel<SingleLineDisplayModelInfo> _selectedModel;
        private int _number;
        private SelectionItem<string> _selectedSigmaFont;
        private bool _showNetworkSettings;
        private bool _showComPortSettigs;
        private string _ipAddress;
        /// <summary>
        /// These are non-null once subscribed, and Initialise checks them so that repeated calls do
        /// not subscribe again.
        /// </summary>
        private IDisposable _serialPortsObserver;
        private IDisposable _displayStateObserver;
        private string _displayState;
        private string _lastError;

        public SingleLineDisplayViewModel(ISerialPortMonitor serialPortMonitor, ITimingServiceClient timingServiceClient,
            IDispatcherScheduler dispatcherScheduler, ILogger logger)
        {
            _serialPortMonitor = serialPortMonitor;
            _timingServiceClient = timingServiceClient;
            _dispatcherScheduler = dispatcherScheduler;
            _logger = logger;
            Models = new BindableCollection<EnumItemViewModel<SingleLineDisplayModelInfo>>
                (((SingleLineDisplayModelInfo[])Enum.GetValues(typeof(SingleLineDisplayModelInfo))).Cast<SingleLineDisplayModelInfo>()
                .Select(x => new EnumItemViewModel<SingleLineDisplayModelInfo>(x)));
            ComPorts = new BindableCollection<string>();
            // Each font's Item is the value written to the Font field of the saved settings and
            // matched against it on load, while Name is the label shown.
            SigmaFonts = new BindableCollection<SelectionItem<string>>(new[]
            {
                new SelectionItem<string> { Code = "1", Name = "7 x 6", Item = "1" },
                new SelectionItem<string> { Code = "4", Name = "16 x 9", Item = "4" },
                new SelectionItem<string> { Code = "O", Name = "15 x 10 bold", Item = "O" },
                new SelectionItem<string> { Code = "P", Name = "16 x 12 bold", Item = "P" },
            });
        }

        public IObservableCollection<string> ComPorts { get; private set; }

        public string SelectedComPort { get => _selectedComPort; set => SetAndSave(ref _selectedComPort, value); }

        public string IpAddress { 
            get => _ipAddress; 
            set {
                // Only an address that IPAddress.TryParse accepts goes through SetAndSave.
                // Anything else, including null or a half-typed address, is stored and announced
                // without it, so the view still shows the text and the validation indexer flags
                // it.
                if (IPAddress.TryParse(value, out var _))
                {
                    SetAndSave(ref _ipAddress, value);
                }
                else
                {
                    _ipAddress = value;
                    NotifyOfPropertyChange("IpAddress");
                }
            }
        }

        public IObservableCollection<EnumItemViewModel<SingleLineDisplayModelInfo>> Models { get; private set; }

        public EnumItemViewModel<SingleLineDisplayModelInfo> SelectedModel
        {
            get => _selectedModel;
            set {
                SetAndSave(ref _selectedModel, value);
                // ShowSigma3000Settings is computed from SelectedModel, so its change must be
                // raised by hand.
                NotifyOfPropertyChange("ShowSigma3000Settings");
                // A null model gives ShowComPortSettigs false and therefore ShowNetworkSettings
                // true. Every model except Sigma3000Tcp shows the port section.
                ShowComPortSettigs = value != null && value.Item != SingleLineDisplayModelInfo.Sigma3000Tcp;
                ShowNetworkSettings = !ShowComPortSettigs;
            }
        }

        public bool ShowComPortSettigs
        {
            get => _showComPortSettigs;
            set { Set(ref _showComPortSettigs, value); }
        }

        public bool ShowNetworkSettings
        {
            get => _showNetworkSettings; 
            set { Set(ref _showNetworkSettings, value); }
        } 

        public int Number { get => _number; set => SetAndSave(ref _number, value); }

        /// <summary>
        /// True for both the serial Sigma3000 and the networked Sigma3000Tcp, which share the font
        /// setting.
        /// </summary>
        public bool ShowSigma3000Settings => SelectedModel != null && (SelectedModel.Item == SingleLineDisplayModelInfo.Sigma3000 
            || SelectedModel.Item == SingleLineDisplayModelInfo.Sigma3000Tcp);

        public IObservableCollection<SelectionItem<string>> SigmaFonts { get; private set; }

        public SelectionItem<string> SelectedSigmaFont { get => _selectedSigmaFont; set => SetAndSave(ref _selectedSigmaFont, value); }

        public string DisplayState { 
            get => _displayState;
            private set => Set(ref _displayState, value);
        }

        public string LastError
        {
            get => _lastError;
            private set => Set(ref _lastError, value);
        }

        public void Initialise(SingleLineDisplaySettings dsp)
        {
            // The flag stays false while the values below are loaded and is set back to true at
            // the end.
            _initialized = false;
            if (_serialPortsObserver == null)
            {
                _serialPortsObserver = _serialPortMonitor.AvailablePorts
                    .ObserveOn(_dispatcherScheduler)
                .Subscribe(ports =>
                {
                    // Keeps the previous port only if it is still in the new list. With COM3
                    // selected and a new list of COM1 and COM4, FirstOrDefault returns null and
                    // the selection is cleared.
                    var currentSelection = SelectedComPort;
                    ComPorts.Clear();
                    ComPorts.AddRange(ports);
                    SelectedComPort = ComPorts.FirstOrDefault(p => p == currentSelection);
                });
            }

            if (_displayStateObserver == null)
            {
                _displayStateObserver = _timingServiceClient.DisplayStateChanged
                    .Where(s => s.Type == "Single Line Display")
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(s =>
                    {
                        DisplayState = s.NewState;
                        // The error text is shown only for an enabled display whose state is not
                        // "connected"; otherwise it is emptied.
                        LastError = (s.Enabled && s.NewState != "connected") ? s.LastError : "";
                    });
                // Requested once, together with the state subscription. The task is handed to
                // NotAwaited with the logger instead of being awaited.
                _timingServiceClient.ResynchronizeDisplays()
                    .NotAwaited(_logger, "Initialise");
            }

            // With no stored settings, passes id 0, an empty name, automatic startup and disabled
            // to the base Initialise. It then picks the first model and font, an empty port and
            // address, and number 0.
            if (dsp == null)
            {
                // default
                Initialise(0, string.Empty, StartupModeInfo.Automatic, false);
                SelectedModel = Models.FirstOrDefault();
                SelectedComPort = string.Empty;
                IpAddress = string.Empty;
                Number = 0;
                SelectedSigmaFont = SigmaFonts.First();
            }
            else
            {
                Initialise(dsp.DisplayId, dsp.Name, dsp.Mode, dsp.Enabled);
                SelectedModel = Models.FirstOrDefault(x => x.Item == dsp.Model);
                // For a networked model the port selection is cleared, and for a serial model the
                // address is emptied, so only the field that Save will write holds a value.
                if (SelectedModel != null && SelectedModel.Item == SingleLineDisplayModelInfo.Sigma3000Tcp)
                {
                    IpAddress = dsp.ComPort; // Com Port field stores the ip address for networked displays
                    SelectedComPort = null;
                }
                else
                {
                    IpAddress = string.Empty;
                    SelectedComPort = dsp.ComPort;
                }
                Number = dsp.Number;
                // Falls back to the first font when the stored Font matches none. Save writes an
                // empty Font for models other than the two Sigma3000 ones, so reloading such a
                // display selects the first font.
                SelectedSigmaFont = SigmaFonts.FirstOrDefault(x => x.Item == dsp.Font) ?? SigmaFonts.First();
            }
            _initialized = true;
        }

        /// <summary>
        /// The indexer's answers for the port and address depend on Enabled, so their changes are
        /// raised again for bound views to re-read the errors.
        /// </summary>
        protected override void EnabledChanged(bool enabled)
        {
            base.EnabledChanged(enabled);
            NotifyOfPropertyChange("ComPorts");
            NotifyOfPropertyChange("SelectedComPort");
            NotifyOfPropertyChange("IpAddress");
        }

        protected override void Save()
        {
            // Does not save while required choices are missing, or while an enabled serial display
            // has no port from the current list, or an enabled networked display has no parseable
            // IP address. The edit stays on screen and is saved by the next valid change.
            if (SelectedStartupMode == null || SelectedModel == null || (Enabled && ShowComPortSettigs && (string.IsNullOrWhiteSpace(SelectedComPort) || !ComPorts.Contains(SelectedComPort)))
                || (Enabled && SelectedModel.Item == SingleLineDisplayModelInfo.Sigma3000Tcp && !IPAddress.TryParse(IpAddress, out var _)))
            {
                return;
            }

            try
            {
                if (SaveFunc != null)
                {
                    var font = (SelectedModel != null && (SelectedModel.Item == SingleLineDisplayModelInfo.Sigma3000 ||
                        SelectedModel.Item == SingleLineDisplayModelInfo.Sigma3000Tcp))
                        ? SelectedSigmaFont.Item : "";
                    // The same ComPort field carries the IP address for Sigma3000Tcp and the
                    // serial port name for every other model.
                    var comPort = SelectedModel.Item == SingleLineDisplayModelInfo.Sigma3000Tcp ? IpAddress : SelectedComPort;
                    // Faults of the returned task go to an empty continuation, and exceptions
                    // thrown while starting the save are caught below, so a failed save changes
                    // nothing in this view model.
                    SaveFunc(new SingleLineDisplaySettings
                    {
                        DisplayId = DisplayId,
                        Name = Name,
                        Number = Number,
                        Mode = SelectedStartupMode.Item,
                        Model = SelectedModel.Item,
                        ComPort = comPort,
                        Enabled = Enabled,
                        Font = font,
                    }, null, null, null, null, null, null)
                    .ContinueWith(e =>
                    {
                    }, TaskContinuationOptions.OnlyOnFaulted);
                }
            }
            catch (Exception)
            {
            }
        }

        public bool CanTest => Enabled && !_testInProgress;
        /// <summary>
        /// Test clears the in-progress flag in finally, so a failing or throwing TestFunc still
        /// lets CanTest become true again.
        /// </summary>
        public async Task Test()
        {
            if (TestFunc == null)
            {
                return;
            }
            try
            {
                _testInProgress = true;
                NotifyOfPropertyChange("CanTest");
                await TestFunc(DisplayId);
            }
            catch (Exception)
            {
            }
            finally
            {
                _testInProgress = false;
                NotifyOfPropertyChange("CanTest");
            }
        }

        /// <summary>
        /// Returns an error message for a property, or null when it is valid. Each condition
        /// reported here also makes Save return early, so a flagged field is one that keeps changes
        /// from being saved.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case "IpAddress":
                        if (Enabled && SelectedModel != null && SelectedModel.Item == SingleLineDisplayModelInfo.Sigma3000Tcp && !IPAddress.TryParse(IpAddress, out var _))
                        {
                            return "Ip address is not valid";
                        }
                        break;
                    case "SelectedComPort":
                        if (Enabled && ShowComPortSettigs)
                        {
                            if (string.IsNullOrWhiteSpace(SelectedComPort) || !ComPorts.Contains(SelectedComPort))
                            {
                                return "Please select COM port";
                            }
                        }
                        break;
                }
                return null;
            }
        }

        /// <summary>
        /// No object-level error is reported; all messages come from the indexer.
        /// </summary>
        public string Error => null;
    }
}
