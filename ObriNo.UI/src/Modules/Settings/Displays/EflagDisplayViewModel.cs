/*
 * Backs the settings screen for one flag display board: the constructor fills fixed lists of
 * models, notification filter options and number colour options, and Initialise copies stored
 * EflagDisplaySettings, or defaults when there are none, into bindable properties. Each property
 * setter goes through SetAndSave. Ticking a filter option calls Save directly once _initialized is
 * set. Save packs the current values into a new EflagDisplaySettings whose connection string, baud
 * rate and controller id depend on the chosen model, and hands it to SaveFunc. COM port names
 * arrive from the serial port monitor's observable and replace the ComPorts list on every update.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Settings.Displays;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Settings.Displays
{
    public class EflagDisplayViewModel : DisplaySettingsBase
    {
        /// <summary>
        /// Notification types held back from the filter list; it is empty, so the constructor drops
        /// only None.
        /// </summary>
        private static readonly DriverNotificationType[] UnselectableNotifications = new DriverNotificationType[0];

        /// <summary>
        /// Source of the available COM port names, subscribed to on the first Initialise call.
        /// </summary>
        private readonly ISerialPortMonitor _serialPortMonitor;
        private string _selectedModel;
        private string _connectionDetails;
        private bool _autoLastLap;
        private bool _autoChequeredFlag;
        private bool _autoFalseStart;
        private string _selectedComPort;
        private int _holdTime;
        /// <summary>
        /// Kept so that Initialise subscribes only once, however often it runs.
        /// </summary>
        private IDisposable _serialPortSubscription;
        private bool _lastLapOverridesWarnings;
        private bool _chequeredFlagOverridesWarnings;
        private string _selectedInfoTextColour;
        private bool _showClockWhenIdle;
        private EnumItemViewModel<EflagNumberColourOption> _selectedNumberColourOption;

        public EflagDisplayViewModel(ISerialPortMonitor serialPortMonitor)
        {
            _serialPortMonitor = serialPortMonitor;
            // These model strings are compared literally in ShowStandardSettings,
            // ShowLegacySettings, Initialise and Save, so renaming one here must be matched in all
            // of them.
            this.Models = new BindableCollection<string>(new[]
            {
                "TV Playlist",
                "Standard",
                "CP5200"
            });

            this.ComPorts = new BindableCollection<string>();

            // Builds one checkbox per notification type except None, ordered by
            // DriverNotificationTypeComparer, and each is wired to DisplayOptionChanged as it is
            // created.
            this.DisplayOptions = new BindableCollection<CheckedSelectionItem<DriverNotificationType>>(
                Enum.GetValues(typeof(DriverNotificationType))
                    .OfType<DriverNotificationType>()
                    .Where(x => x != DriverNotificationType.None && !UnselectableNotifications.Contains(x))
                    .OrderBy(x => x, new DriverNotificationTypeComparer())
                    .Select(x => this.CreateDisplayOption(x)));

            // None is left out, so it can never be picked; Initialise maps a stored value missing
            // from this list to DoNotShow.
            this.NumberColourOptions = new BindableCollection<EnumItemViewModel<EflagNumberColourOption>>(
                Enum.GetValues(typeof(EflagNumberColourOption))
                    .Cast<EflagNumberColourOption>()
                    .Where(x => x != EflagNumberColourOption.None)
                    .Select(x => new EnumItemViewModel<EflagNumberColourOption>(x)));
        }

        private CheckedSelectionItem<DriverNotificationType> CreateDisplayOption(DriverNotificationType option)
        {
            // Id holds the enum's integer value, which is what Save writes into Filter and what
            // Initialise matches against a stored filter.
            var result = new CheckedSelectionItem<DriverNotificationType>
            {
                Id = (int)option,
                Name = option.Description(),
                Item = option,
                Selected = false
            };

            result.PropertyChanged += this.DisplayOptionChanged;

            return result;
        }

        private void DisplayOptionChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change to Selected saves, and only after Initialise has finished, so ticking
            // each option from the stored filter during loading does not trigger one save per
            // checkbox.
            if (e.PropertyName == nameof(CheckedSelectionItem<DriverNotificationType>.Selected) && _initialized)
            {
                this.Save();
            }
        }

        public IObservableCollection<string> ComPorts { get; private set; }

        public string SelectedComPort
        {
            get { return _selectedComPort; }
            set { this.SetAndSave(ref _selectedComPort, value); }
        }

        public IObservableCollection<string> Models { get; private set; }

        public string SelectedModel
        {
            get { return _selectedModel; }
            set
            {
                this.SetAndSave(ref _selectedModel, value);
                // Both visibility flags are derived from SelectedModel, so the view is told to
                // re-read them whenever the model changes.
                this.NotifyOfPropertyChange(nameof(this.ShowStandardSettings));
                this.NotifyOfPropertyChange(nameof(this.ShowLegacySettings));
            }
        }

        public IObservableCollection<EnumItemViewModel<EflagNumberColourOption>> NumberColourOptions { get; private set; }

        public EnumItemViewModel<EflagNumberColourOption> SelectedNumberColourOption
        {
            get { return _selectedNumberColourOption; }
            set { this.SetAndSave(ref _selectedNumberColourOption, value); }
        }

        public string ConnectionDetails
        {
            get { return _connectionDetails; }
            set { this.SetAndSave(ref _connectionDetails, value); }
        }

        public bool AutoLastLap
        {
            get { return _autoLastLap; }
            set
            {
                this.SetAndSave(ref _autoLastLap, value);
                // ShowLastLapOverridesWarnings mirrors AutoLastLap, so the view is told to re-read
                // it here.
                this.NotifyOfPropertyChange(nameof(this.ShowLastLapOverridesWarnings));
            }
        }

        public bool ShowLastLapOverridesWarnings => this.AutoLastLap;

        public bool LastLapOverridesWarnings
        {
            get { return _lastLapOverridesWarnings; }
            set { this.SetAndSave(ref _lastLapOverridesWarnings, value); }
        }

        public bool AutoChequeredFlag
        {
            get { return _autoChequeredFlag; }
            set
            {
                this.SetAndSave(ref _autoChequeredFlag, value);
                // ShowChequeredFlagOverridesWarnings mirrors AutoChequeredFlag and is refreshed
                // for the same reason.
                this.NotifyOfPropertyChange(nameof(this.ShowChequeredFlagOverridesWarnings));
            }
        }

        public bool ShowChequeredFlagOverridesWarnings => this.AutoChequeredFlag;

        public bool ChequeredFlagOverridesWarnings
        {
            get { return _chequeredFlagOverridesWarnings; }
            set { this.SetAndSave(ref _chequeredFlagOverridesWarnings, value); }
        }

        public bool AutoFalseStart
        {
            get { return _autoFalseStart; }
            set { this.SetAndSave(ref _autoFalseStart, value); }
        }

        public int HoldTime
        {
            get { return _holdTime; }
            set { this.SetAndSave(ref _holdTime, value); }
        }

        public string SelectedInfoTextColour
        {
            get { return _selectedInfoTextColour; }
            // The incoming value is normalised by CleanColour before it is stored.
            set { this.SetAndSave(ref _selectedInfoTextColour, this.CleanColour(value)); }
        }

        public bool ShowClockWhenIdle
        {
            get { return _showClockWhenIdle; }
            set { this.SetAndSave(ref _showClockWhenIdle, value); }
        }

        /// <summary>
        /// Keeps only the last six characters and prefixes '#', so 'FF112233' becomes '#112233' and
        /// '#AABBCC' stays '#AABBCC'; null, or anything shorter than six characters such as 'abc',
        /// is returned unchanged.
        /// </summary>
        private string CleanColour(string value)
        {
            if (value == null || value.Length < 6)
            {
                return value;
            }

            return "#" + value.Substring(value.Length - 6);
        }

        public IObservableCollection<CheckedSelectionItem<DriverNotificationType>> DisplayOptions { get; private set; }

        public bool ShowStandardSettings => this.SelectedModel == "Standard";

        public bool ShowLegacySettings => this.SelectedModel == "CP5200";

        /// <summary>
        /// Loads stored settings, or defaults when dsp is null, into the properties; Save returns
        /// early until this has set a model.
        /// </summary>
        public void Initialise(EflagDisplaySettings dsp)
        {
            // Cleared for the whole load and set again at the end, so checkbox changes made while
            // loading do not save, but later edits do.
            _initialized = false;

            if (_serialPortSubscription == null)
            {
                // Each emission replaces the whole ComPorts list with the latest port names.
                _serialPortSubscription = _serialPortMonitor
                    .AvailablePorts
                    .Subscribe(ports =>
                    {
                        this.ComPorts.Clear();
                        this.ComPorts.AddRange(ports);
                    });
            }

            if (dsp == null)
            {
                // With no stored settings, the board starts disabled with an empty name, the first
                // model ('TV Playlist'), the local address and the DoNotShow number colour.
                this.Initialise(0, string.Empty, StartupModeInfo.Automatic, false);
                this.SelectedModel = this.Models.FirstOrDefault();
                this.ConnectionDetails = "127.0.0.1";
                this.SelectedNumberColourOption =
                    this.NumberColourOptions.FirstOrDefault(c => c.Item == EflagNumberColourOption.DoNotShow);
            }
            else
            {
                this.Initialise(dsp.DisplayId, dsp.Name, dsp.Mode, dsp.Enabled);
                this.SelectedModel = dsp.Model;

                // A CP5200 stores a COM port name in ConnectionDetails and other models store an
                // address, so the string goes to the property that Save reads back for that model.
                if (dsp.Model == "CP5200")
                {
                    this.SelectedComPort = dsp.ConnectionDetails;
                }
                else
                {
                    this.ConnectionDetails = dsp.ConnectionDetails;
                }

                this.AutoLastLap = dsp.AutoLastLap;
                this.LastLapOverridesWarnings = dsp.LastLapOverridesWarnings;
                this.AutoChequeredFlag = dsp.AutoChequeredFlag;
                this.ChequeredFlagOverridesWarnings = dsp.ChequeredFlagOverridesWarnings;
                this.AutoFalseStart = dsp.AutoFalseStart;
                this.HoldTime = dsp.HoldTime;
                this.SelectedInfoTextColour = dsp.InfoTextColour;
                this.ShowClockWhenIdle = dsp.ShowClockWhenIdle;
                // A stored colour option missing from NumberColourOptions, such as None, falls
                // back to DoNotShow.
                this.SelectedNumberColourOption =
                    this.NumberColourOptions.FirstOrDefault(c => c.Item == dsp.NumberColourOption)
                    ?? this.NumberColourOptions.FirstOrDefault(c => c.Item == EflagNumberColourOption.DoNotShow);

                foreach (var option in this.DisplayOptions)
                {
                    // An option is ticked exactly when its enum value appears in the stored
                    // Filter.
                    option.Selected = dsp.Filter.Contains(option.Id);
                }
            }

            _initialized = true;
        }

        protected override void Save()
        {
            // Nothing is saved until a startup mode and a model are set.
            if (this.SelectedStartupMode == null || this.SelectedModel == null)
            {
                return;
            }

            // Exceptions raised inside this block stop at the catch, and a faulted save task goes
            // to an empty continuation, so Save does not throw to its caller.
            try
            {
                if (this.SaveFunc != null)
                {
                    // TV Playlist always saves the local address, Standard saves the typed
                    // ConnectionDetails, and any other model (CP5200) saves the selected COM port
                    // name.
                    var connectionDetails =
                        this.SelectedModel == "TV Playlist" ? "127.0.0.1" :
                        this.SelectedModel == "Standard" ? this.ConnectionDetails :
                        this.SelectedComPort;

                    // Baud rate 9600 and controller id 1 are sent only for CP5200; every other
                    // model sends 0 for both.
                    var baudRate = this.SelectedModel == "CP5200" ? 9600 : 0;
                    var controllerId = this.SelectedModel == "CP5200" ? 1 : 0;
                    // Filter lists the Id of each ticked option, so two ticked options give a
                    // two-element array of their enum values.
                    var filter = this.DisplayOptions.Where(x => x.Selected).Select(x => x.Id).ToArray();
                    // A missing colour selection is saved as DoNotShow.
                    var numberColour = this.SelectedNumberColourOption?.Item ?? EflagNumberColourOption.DoNotShow;

                    // The settings go in the fourth argument slot with the others null; the live
                    // timing and multi-line view models fill the third and second slots instead.
                    this.SaveFunc(
                        null,
                        null,
                        null,
                        new EflagDisplaySettings
                        {
                            Name = this.Name,
                            Model = this.SelectedModel,
                            Mode = this.SelectedStartupMode.Item,
                            Enabled = this.Enabled,
                            ConnectionDetails = connectionDetails,
                            BaudRate = baudRate,
                            ControllerId = controllerId,
                            AutoLastLap = this.AutoLastLap,
                            LastLapOverridesWarnings = this.LastLapOverridesWarnings,
                            AutoChequeredFlag = this.AutoChequeredFlag,
                            ChequeredFlagOverridesWarnings = this.ChequeredFlagOverridesWarnings,
                            AutoFalseStart = this.AutoFalseStart,
                            InfoTextColour = this.SelectedInfoTextColour,
                            ShowClockWhenIdle = this.ShowClockWhenIdle,
                            HoldTime = this.HoldTime,
                            NumberColourOption = numberColour,
                            Filter = filter
                        },
                        null,
                        null,
                        null)
                        .ContinueWith(e =>
                        {
                        }, TaskContinuationOptions.OnlyOnFaulted);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Types whose IsFlag() is true sort before the rest, and within each group they sort by
        /// Description() ignoring case, so two flag types compare alphabetically with each other.
        /// </summary>
        private class DriverNotificationTypeComparer : IComparer<DriverNotificationType>
        {
            public int Compare(DriverNotificationType x, DriverNotificationType y)
            {
                var xIsFlag = x.IsFlag();
                var yIsFlag = y.IsFlag();

                if (xIsFlag && !yIsFlag)
                {
                    return -1;
                }

                if (yIsFlag && !xIsFlag)
                {
                    return 1;
                }

                return string.Compare(
                    x.Description(),
                    y.Description(),
                    StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
