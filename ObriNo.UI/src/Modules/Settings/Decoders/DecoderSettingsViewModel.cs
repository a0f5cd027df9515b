/*
 * Backs the decoder settings page: OnActivate loads the saved decoder configuration from the
 * timing service, caches the raw connection fields and sets SelectedDecoderType. That setter
 * builds the matching decoder-specific details view model and rebuilds the auxiliary channel list.
 * Loops are held as LoopSettingsViewModel rows. ReloadLoops turns service LoopSettingsInfo records
 * into rows and Save turns rows back, converting between "None" and empty strings and between the
 * FinishLine flag and IncrementLap. Save runs Validate first, whose per-loop IsValid can also
 * rewrite IP connection strings, then sends everything in one SaveDecoderSettings call and reloads
 * the loops from the reply.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Extensions;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Decoder;
using ObriNoService.Contracts.Dto.Decoder;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings.Decoders
{
    /// <summary>
    /// Page-level selections and the Loops rows live here; fields specific to one decoder live in
    /// whichever DecoderSpecificDetails instance the decoder-type setter last created.
    /// </summary>
    public class DecoderSettingsViewModel : ScreenEx, ISettingsViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private EnumItemViewModel<DecoderType> _selectedDecoderType;
        private IDecoderSpecificDetailsViewModel _decoderSpecificDetails;
        /// <summary>
        /// Raw server string from the loaded settings, read differently per decoder type: X2 server
        /// address, Chronelec serial COM port, or "address:port" for Chronelec Ethernet. It, and
        /// the four cached fields below it, are written only in OnActivate and read only when
        /// SelectedDecoderType changes.
        /// </summary>
        private string _server;
        private string _username;
        private string _password;
        /// <summary>
        /// Applied as-is to both Chronelec types, but reduced to a Software-or-not flag for
        /// Tranx2Tcp.
        /// </summary>
        private TimeSyncModeInfo _timeSyncMode;
        private bool _disableAck;

        public DecoderSettingsViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;

            DisplayName = "Decoders";

            // Enum values whose Description is blank or whitespace are left out of the picker, so
            // a saved type with no description finds no match in OnActivate and leaves
            // SelectedDecoderType null.
            DecoderTypes =
                ((DecoderType[]) Enum.GetValues(typeof (DecoderType))).Select(x => new {val = x, desc = x.Description()})
                    .Where(x => !string.IsNullOrWhiteSpace(x.desc))
                    .Select(x => new EnumItemViewModel<DecoderType>(x.val))
                    .ToArray();

            // Every enum value is listed; OnActivate falls back to the first one when the saved
            // settings carry no photocell type.
            ExternalPhotocellTypes = ((ExternalPhotocellType[]) Enum.GetValues(typeof (ExternalPhotocellType))).Select(x => new EnumItemViewModel<ExternalPhotocellType>(x)).ToArray();

            PhotocellConnectionTypes = ((PhotocellConnectionType[]) Enum.GetValues(typeof (PhotocellConnectionType))).Select(x => new EnumItemViewModel<PhotocellConnectionType>(x)).ToArray();

            // Each entry is identified by its LoopType and Sequence pair; MapSelectedLocation
            // matches on both, and Save sends both, so Sectors 1 to 3 differ only by Sequence.
            LoopLocations = new[]
                            {
                                new LoopLocationViewModel(LoopType.StartFinish, 1, "Start/Finish"),
                                new LoopLocationViewModel(LoopType.Sectors, 1, "Sector 1"),
                                new LoopLocationViewModel(LoopType.Sectors, 2, "Sector 2"),
                                new LoopLocationViewModel(LoopType.Sectors, 3, "Sector 3"),
                                new LoopLocationViewModel(LoopType.PitEntry, 1, "Pit in"),
                                new LoopLocationViewModel(LoopType.PitExit, 1, "Pit out"),
                                new LoopLocationViewModel(LoopType.Assignment, 1, "Assignment"),
                            };

            // Yields 11 names: "STA", "BOX", then "B01" through "B09".
            ChronelecChannels = new[] {"STA", "BOX"}.Concat(Enumerable.Range(1, 9).Select(x => "B0" + x)).ToArray();

            LoopStatuses = new[] {"Enabled", "Disabled"};

            // Created once here and only cleared and refilled afterwards, so views bound to these
            // collections keep the same instances.
            Loops = new BindableCollection<LoopSettingsViewModel>();

            AuxChannels = new BindableCollection<string>();
        }

        public int Order { get { return 95; } }

        public bool Show { get { return true; } }

        public IEnumerable<EnumItemViewModel<DecoderType>> DecoderTypes { get; private set; }

        public IEnumerable<LoopLocationViewModel> LoopLocations { get; private set; }

        public IEnumerable<string> ChronelecChannels { get; private set; }

        public IEnumerable<string> LoopStatuses { get; private set; }

        public IObservableCollection<string> AuxChannels { get; private set; }

        public IObservableCollection<LoopSettingsViewModel> Loops { get; private set; }

        /// <summary>
        /// Per-decoder auxiliary channel sets; SetAuxChannels always puts _noChannel in front, so
        /// AuxChannels[0] is "None" whenever AuxChannels has been filled.
        /// </summary>
        private static readonly string[] _x2AuxChannels = new[] {"0", "1", "2", "3", "4", "5", "6", "7"};
        private static readonly string[] _chronelecAuxChannels = new[] {"CELL1", "CELL2", "MAN"};
        private static readonly string[] _tranxAuxChannels = new[] {"CELL1", "CELL2", "SYNC"};
        private static readonly string _noChannel = "None";

        private string _error;

        public string Error
        {
            get { return _error; }
            set
            {
                // ShowError is computed from Error, so its change has to be raised by hand here;
                // Message below does the same for ShowMessage.
                Set(ref _error, value);
                NotifyOfPropertyChange("ShowError");
            }
        }

        public bool ShowError { get { return !string.IsNullOrWhiteSpace(Error); } }
        
        private string _message;
        
        public string Message
        {
            get { return _message; }
            set
            {
                Set(ref _message, value);
                NotifyOfPropertyChange("ShowMessage");
            }
        }
        
        public bool ShowMessage { get { return !string.IsNullOrWhiteSpace(Message); } }

        public EnumItemViewModel<DecoderType> SelectedDecoderType
        {
            get { return _selectedDecoderType; }
            set
            {
                // Set runs first, then the switch below rebuilds the details from the cached
                // fields on every assignment. Any edits in the previous details instance are
                // therefore dropped when the type changes.
                Set(ref _selectedDecoderType, value);

                // Clearing the selection drops the details but leaves AuxChannels and the loops'
                // channels as they were.
                if (value == null)
                {
                    DecoderSpecificDetails = null;
                    return;
                }

                switch (value.Item)
                {
                    case DecoderType.X2:
                        DecoderSpecificDetails = new MyLapsX2ConnectionDetailsViewModel
                                                 {
                                                     ServerAddress = _server,
                                                     Username = _username, 
                                                     Password = _password
                                                 };
                        SetAuxChannels(_x2AuxChannels);
                        break;
                    // Only the Software flag is carried over. Save turns false back into
                    // TimeSyncModeInfo.None, so a loaded mode other than Software is saved as None
                    // for this type.
                    case DecoderType.Tranx2Tcp:
                        DecoderSpecificDetails = new Tranx2DecoderSpecificDetailsViewModel
                                                 {
                                                     SoftwareTimeSync = _timeSyncMode == TimeSyncModeInfo.Software
                                                 };
                        SetAuxChannels(_tranxAuxChannels);
                        break;
                    // Tranx3 has no details view; Save's switch has no Tranx3 case, so it sends an
                    // empty server and TimeSyncModeInfo.None.
                    case DecoderType.Tranx3:
                        DecoderSpecificDetails = null;
                        SetAuxChannels(_tranxAuxChannels);
                        break;
                    case DecoderType.ChronelecSerial2:
                        DecoderSpecificDetails = new ChronelecSerialConnectionDetailsViewModel
                                                 {
                                                     ComPort = _server, 
                                                     SelectedTimeSyncMode = _timeSyncMode, 
                                                     DisableAck = _disableAck
                                                 };
                        SetAuxChannels(_chronelecAuxChannels);
                        break;
                    case DecoderType.ChronelecEthernet2:
                        var adrPort = (_server ?? string.Empty).Split(':');
                        var adrStr = adrPort.Length > 0 ? adrPort[0] : string.Empty;
                        int p;
                        var adrVal = adrPort.Length > 1 && int.TryParse(adrPort[1], out p) ? p : 0;

                        DecoderSpecificDetails = new ChronelecUdpConnectionDetailsViewModel
                                                 {
                                                     DecoderAddress = adrStr, 
                                                     DecoderPort = adrVal,
                                                     SelectedTimeSyncMode = _timeSyncMode,
                                                     DisableAck = _disableAck
                                                 };
                        SetAuxChannels(_chronelecAuxChannels);
                        break;

                    case DecoderType.LapSnapper:

                        // Initialize is started without being awaited, so the setter returns while
                        // the LapSnapper view model is still loading.
                        var lapSnapperSettings = new LapSnapperSettingsViewModel(_timingServiceClient);
                        DecoderSpecificDetails = lapSnapperSettings;
                        AsyncEx.InvokeAsync(lapSnapperSettings.Initialize);

                        // An empty list leaves only "None" in AuxChannels, so every loop's four
                        // channel fields fall back to "None".
                        SetAuxChannels(new string[] {});
                        break;

                    default:
                        DecoderSpecificDetails = null;
                        SetAuxChannels(new string[] {});
                        break;
                }
            }
        }
        
        private int _photocellMatchThreshold;

        public int PhotocellMatchThreshold
        {
            get { return _photocellMatchThreshold; }
            set { Set(ref _photocellMatchThreshold, value); }
        }
        
        /// <summary>
        /// Swaps the auxiliary channel list and re-points each loop's four channel selections at
        /// the new entries. For example, switching from a Chronelec type to X2 turns a loop's
        /// "CELL1" into "None", because X2 only offers "0" to "7".
        /// </summary>
        private void SetAuxChannels(IEnumerable<string> channels)
        {
            // Each loop's four current selections are captured before AuxChannels is cleared,
            // keyed by the loop instance itself. Every loop is therefore in the dictionary and
            // TryGetValue below always succeeds.
            var loopChannels = Loops.ToDictionary(x => x,
                x => Tuple.Create(x.Photocell1Channel, x.Photocell2Channel, x.ManTriggerChannel, x.TimeSyncChannel));

            AuxChannels.Clear();
            AuxChannels.AddRange(new[] {_noChannel}.Concat(channels));

            foreach (var loop in Loops)
            {
                Tuple<string, string, string, string> channelValues;
                if (loopChannels.TryGetValue(loop, out channelValues))
                {
                    // Uses the matching string from the new list, or AuxChannels[0] ("None") when
                    // the old value is not offered.
                    loop.Photocell1Channel = AuxChannels.FirstOrDefault(x => x == channelValues.Item1) ?? AuxChannels[0];
                    loop.Photocell2Channel = AuxChannels.FirstOrDefault(x => x == channelValues.Item2) ?? AuxChannels[0];
                    loop.ManTriggerChannel = AuxChannels.FirstOrDefault(x => x == channelValues.Item3) ?? AuxChannels[0];
                    loop.TimeSyncChannel = AuxChannels.FirstOrDefault(x => x == channelValues.Item4) ?? AuxChannels[0];
                }
            }
        }
        
        public IDecoderSpecificDetailsViewModel DecoderSpecificDetails
        {
            get { return _decoderSpecificDetails; }
            set
            {
                Set(ref _decoderSpecificDetails, value);
            }
        }

        public IEnumerable<EnumItemViewModel<ExternalPhotocellType>> ExternalPhotocellTypes { get; }

        public IEnumerable<EnumItemViewModel<PhotocellConnectionType>> PhotocellConnectionTypes { get; }

        private EnumItemViewModel<ExternalPhotocellType> _selectedExternalPhotocellType;

        public EnumItemViewModel<ExternalPhotocellType> SelectedExternalPhotocellType
        {
            get { return _selectedExternalPhotocellType; }
            set
            {
                Set(ref _selectedExternalPhotocellType, value);
                NotifyOfPropertyChange("ShowPhotocellConnectionSettings");
            }
        }

        /// <summary>
        /// Connection settings are hidden both when no photocell type is chosen and when the choice
        /// is None.
        /// </summary>
        public bool ShowPhotocellConnectionSettings => SelectedExternalPhotocellType != null
                                                       && SelectedExternalPhotocellType.Item != ExternalPhotocellType.None;

        private EnumItemViewModel<PhotocellConnectionType> _selectedPhotocellConnectionType;

        public EnumItemViewModel<PhotocellConnectionType> SelectedPhotocellConnectionType
        {
            get { return _selectedPhotocellConnectionType; }
            set { Set(ref _selectedPhotocellConnectionType, value); }
        }

        private string _photocellConnectionString;

        public string PhotocellConnectionString
        {
            get { return _photocellConnectionString; }
            set { Set(ref _photocellConnectionString, value); }
        }

        private bool _autoStartClockOnPhotocellStart;

        public bool AutoStartClockOnPhotocellStart
        {
            get { return _autoStartClockOnPhotocellStart; }
            set { Set(ref _autoStartClockOnPhotocellStart, value); }
        }

        /// <summary>
        /// Reloads the saved settings each time the page activates; when the service reports
        /// failure, nothing on the page changes.
        /// </summary>
        protected override async void OnActivate()
        {
            try
            {
                base.OnActivate();

                var result = await _timingServiceClient.Decoder.GetDecoderSettings();

                if (result.Success)
                {
                    // These must be cached before SelectedDecoderType is set below, because its
                    // setter copies them into the new details view model.
                    _server = result.ServerAddress;
                    _username = result.Username;
                    _password = result.Password;
                    _timeSyncMode = result.TimeSyncMode;
                    _disableAck = result.DisableAck;

                    // This runs SetAuxChannels against the loops from the previous load. The fresh
                    // rows built by ReloadLoops afterwards keep their saved channel strings as
                    // they are, with blanks shown as "None".
                    SelectedDecoderType = DecoderTypes.FirstOrDefault(x => x.Item == result.DecoderType);

                    // Falls back to the first enum value when ExternalPhotocellSettings is null or
                    // its type is not in the list; the connection type below follows the same
                    // pattern.
                    SelectedExternalPhotocellType = ExternalPhotocellTypes.FirstOrDefault(x => x.Item == result.ExternalPhotocellSettings?.Type) ??
                                                    ExternalPhotocellTypes.FirstOrDefault();

                    SelectedPhotocellConnectionType = PhotocellConnectionTypes.FirstOrDefault(x => x.Item == result.ExternalPhotocellSettings?.ConnectionType) ??
                                                      PhotocellConnectionTypes.FirstOrDefault();

                    PhotocellConnectionString = result.ExternalPhotocellSettings?.ConnectionString ?? "";

                    AutoStartClockOnPhotocellStart = result.ExternalPhotocellSettings?.AutoStartClockOnPhotocellStart ?? false;

                    PhotocellMatchThreshold = result.PhotocellMatchThreshold;

                    ReloadLoops(result.Loops);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaces every row with rows built from the service records. IncrementLap is set only
        /// for a pit loop that also carries FinishLine, so PitExit|FinishLine shows as "Pit out"
        /// with IncrementLap ticked.
        /// </summary>
        private void ReloadLoops(LoopSettingsInfo[] loops)
        {
            Loops.Clear();
            Loops.AddRange(loops.Select(l => new LoopSettingsViewModel
                                             {
                                                 LoopId = l.LoopId,
                                                 Name = l.Name,
                                                 DecoderId = l.DecoderId,
                                                 ConnectionDetails = l.DecoderConnectionDetails,
                                                 SelectedLocation = MapSelectedLocation(l),
                                                 Status = l.Disabled ? "Disabled" : "Enabled",
                                                 Photocell1Channel = string.IsNullOrWhiteSpace(l.Photocell1Channel) ? _noChannel : l.Photocell1Channel,
                                                 Photocell2Channel = string.IsNullOrWhiteSpace(l.Photocell2Channel) ? _noChannel : l.Photocell2Channel,
                                                 ManTriggerChannel = string.IsNullOrWhiteSpace(l.ManTriggerChannel) ? _noChannel : l.ManTriggerChannel,
                                                 TimeSyncChannel = string.IsNullOrWhiteSpace(l.TimeSyncChannel) ? _noChannel : l.TimeSyncChannel,
                                                 IncrementLap = (l.LoopType.HasFlag(LoopType.PitEntry) || l.LoopType.HasFlag(LoopType.PitExit)) && l.LoopType.HasFlag(LoopType.FinishLine)
                                             }));
        }

        /// <summary>
        /// Returns null when no entry matches, for example Sectors with Sequence 4; that row then
        /// fails IsValid until a location is picked.
        /// </summary>
        private LoopLocationViewModel MapSelectedLocation(LoopSettingsInfo l)
        {
            var loopType = l.LoopType;
            // A PitEntry or PitExit loop saved with Finish set is shown under its plain pit location;
            // the FinishLine flag comes back through IncrementLap in ReloadLoops instead.
            if (loopType.HasFlag(LoopType.PitEntry) || loopType.HasFlag(LoopType.PitExit) && loopType.HasFlag(LoopType.FinishLine))
            {
                // Keeps only the pit bits, so PitEntry|FinishLine matches the "Pit in" entry with
                // LoopType PitEntry.
                loopType &= (LoopType.PitEntry | LoopType.PitExit);
            }

            return LoopLocations.FirstOrDefault(x => x.LoopType == loopType && x.Sequence == l.Sequence);
        }

        /// <summary>
        /// Fails when no decoder type is chosen. Otherwise each loop's IsValid runs in turn, which
        /// can also rewrite its ConnectionDetails and refresh its error display; All stops at the
        /// first loop that fails.
        /// </summary>
        public bool Validate()
        {
            return SelectedDecoderType != null &&
                   Loops.All(l => l.IsValid(SelectedDecoderType.Item) && (DecoderSpecificDetails == null || DecoderSpecificDetails.IsValid()));
        }

        /// <summary>
        /// New rows start Enabled with all four channels set to "None" and LoopId left at 0.
        /// </summary>
        public void AddLoop()
        {
            var newLoop = new LoopSettingsViewModel
                          {
                              Status = "Enabled",
                              Photocell1Channel = _noChannel,
                              Photocell2Channel = _noChannel,
                              ManTriggerChannel = _noChannel,
                              TimeSyncChannel = _noChannel
            };

            Loops.Add(newLoop);

            // Validating right away flags the missing location: IsValid raises SelectedLocation,
            // whose indexer entry reports "Please select loop location".
            if (SelectedDecoderType != null)
                newLoop.IsValid(SelectedDecoderType.Item);
        }

        /// <summary>
        /// One grid row per loop. Validation errors reach the view through the IDataErrorInfo
        /// indexer, which reads the state left by the last IsValid call.
        /// </summary>
        public class LoopSettingsViewModel : NotifyObject, IDataErrorInfo
        {
            /// <summary>
            /// Stays false until IsValid runs; the indexer then returns ConnectionDetailsError,
            /// which is still null on a new row.
            /// </summary>
            private bool _connectionDetailsValid;
            private string _status;
            private string _connectionDetails;
            private LoopLocationViewModel _selectedLocation;
            private string _manTriggerChannel;
            private string _photocell2Channel;
            private string _photocell1Channel;
            private string _timeSyncChannel;
            private bool _incrementLap;

            public int LoopId { get; set; }

            public string Name { get; set; }

            public int DecoderId { get; set; }

            public LoopLocationViewModel SelectedLocation
            {
                get { return _selectedLocation; }
                set
                {
                    Set(ref _selectedLocation, value);
                    NotifyOfPropertyChange("ShowIncrementLap");
                }
            }

            public string ConnectionDetails
            {
                get { return _connectionDetails; }
                set { Set(ref _connectionDetails, value); }
            }

            public string Status
            {
                get { return _status; }
                set { Set(ref _status, value); }
            }
            
            public string Photocell1Channel
            {
                get { return _photocell1Channel; }
                set { Set(ref _photocell1Channel, value); }
            }
            
            public string Photocell2Channel
            {
                get { return _photocell2Channel; }
                set { Set(ref _photocell2Channel, value); }
            }
            
            public string ManTriggerChannel
            {
                get { return _manTriggerChannel; }
                set { Set(ref _manTriggerChannel, value); }
            }
            
            public string TimeSyncChannel
            {
                get { return _timeSyncChannel; }
                set { Set(ref _timeSyncChannel, value); }
            }

            public bool IncrementLap
            {
                get { return _incrementLap; }
                set { Set(ref _incrementLap, value); }
            }

            public bool ShowIncrementLap => SelectedLocation != null
                                            && (SelectedLocation.LoopType.HasFlag(LoopType.PitEntry) || SelectedLocation.LoopType.HasFlag(LoopType.PitExit));

            /// <summary>
            /// Raises ConnectionDetails rather than its own name so the bound cell re-queries the
            /// indexer and shows or clears the error.
            /// </summary>
            private bool ConnectionDetailsValid
            {
                get { return _connectionDetailsValid; }
                set
                {
                    _connectionDetailsValid = value;
                    NotifyOfPropertyChange("ConnectionDetails");
                }
            }

            private string ConnectionDetailsError { get; set; }

            /// <summary>
            /// Checks the row against the chosen decoder type. It records the outcome in
            /// ConnectionDetailsValid and ConnectionDetailsError for the indexer, and for Tranx2Tcp
            /// and Tranx3 it normalises ConnectionDetails to "ip:port".
            /// </summary>
            public bool IsValid(DecoderType decoderType)
            {
                ConnectionDetailsError = null;

                var isValid = true;
                // A missing location fails at once, before ConnectionDetailsValid is updated, so
                // the connection error state from any earlier call stays in place.
                if (SelectedLocation == null)
                {
                    NotifyOfPropertyChange("SelectedLocation");
                    return false;
                }

                // Disabled rows still need a location but skip every connection check; X2, both
                // Chronelec types and unlisted types never check connection details.
                if (Status != "Disabled")
                {
                    switch (decoderType)
                    {
                        case DecoderType.X2:
                        case DecoderType.ChronelecSerial2:
                        case DecoderType.ChronelecEthernet2:
                            break;
                        case DecoderType.Tranx2:
                            // ConnectionDetails must exactly equal one of the serial port names
                            // present on this machine right now, such as "COM3".
                            if (SerialPort.GetPortNames().Any(p => p == ConnectionDetails)) 
                                break;

                            ConnectionDetailsError = "Please enter a valid COM port, e.g COM3";
                            isValid = false;
                            break;
                        case DecoderType.Tranx2Tcp:
                        case DecoderType.Tranx3:
                            // Expects "ip" or "ip:port"; any parts after the second colon are
                            // ignored.
                            var details = (ConnectionDetails ?? string.Empty).Split(':');
                            if (details.Length == 0)
                            {
                                ConnectionDetailsError = "Please enter decoder IP address";
                                isValid = false;
                                break;
                            }

                            System.Net.IPAddress ipAddress;
                            if (!System.Net.IPAddress.TryParse(details[0], out ipAddress))
                            {
                                ConnectionDetailsError = "Please enter a valid IP address";
                                isValid = false;
                                break;
                            }

                            // Replaces the typed address with the parsed address's own text form
                            // before the port is appended.
                            details[0] = ipAddress.ToString();

                            if (details.Length > 1)
                            {
                                int port;

                                // A port is rejected when it is not an integer or lies outside 1
                                // to 65535.
                                if (!int.TryParse(details[1], out port) || port < 1 || port > 65535)
                                {
                                    ConnectionDetailsError = "Port must be a number between 1 and 65535";
                                    isValid = false;
                                }
                                else if (decoderType == DecoderType.Tranx2Tcp && port == 5403)
                                {
                                    ConnectionDetails = $"{details[0]}:5100";
                                }
                                else if (decoderType == DecoderType.Tranx3 && port == 5100)
                                {
                                    ConnectionDetails = $"{details[0]}:5403";
                                }
                                else
                                {
                                    ConnectionDetails = $"{details[0]}:{port}";
                                }
                            }
                            else if (decoderType == DecoderType.Tranx2Tcp)
                            {
                                // A bare address gets the type's default port: 5100 for Tranx2Tcp,
                                // 5403 for Tranx3.
                                ConnectionDetails = $"{details[0]}:5100";
                            }
                            else if (decoderType == DecoderType.Tranx3)
                            {
                                ConnectionDetails = $"{details[0]}:5403";
                            }

                            break;
                        default:
                            break;
                    }
                }

                ConnectionDetailsValid = isValid;
                return isValid;
            }
            
            /// <summary>
            /// IDataErrorInfo per-column error. SelectedLocation has its own check; every other
            /// column name gets the connection details error.
            /// </summary>
            public string this[string columnName]
            {
                get
                {
                    if (columnName == "SelectedLocation")
                    {
                        return SelectedLocation != null ? null : "Please select loop location";
                    }

                    // Disabled rows never show a connection error, even if the last IsValid left
                    // one.
                    if (Status == "Disabled")
                        return null;

                    return (ConnectionDetailsValid) ? null : ConnectionDetailsError;
                }
            }

            public string Error { get; set; }
        }

        /// <summary>
        /// Immutable location choice; the instances in LoopLocations are what rows'
        /// SelectedLocation points at, so a location found by MapSelectedLocation is the same
        /// object the picker lists.
        /// </summary>
        public class LoopLocationViewModel
        {
            public LoopLocationViewModel(LoopType loopType, int sequence, string name)
            {
                LoopType = loopType;
                Sequence = sequence;
                Name = name;
            }

            public LoopType LoopType { get; private set; }

            public int Sequence { get; private set; }

            public string Name { get; private set; }
        }
        
        /// <summary>
        /// Validates, builds the decoder, photocell and loop settings, and sends them in one call.
        /// Every failure ends up in Error and success in Message.
        /// </summary>
        public async Task Save()
        {
            // Clears both texts first so a message from an earlier attempt does not stay on
            // screen.
            Error = string.Empty;
            Message = string.Empty;

            if (!Validate())
            {
                Error = "Please correct error, and re-try";
                return;
            }

            try
            {
                // Validate has already guaranteed SelectedDecoderType is set.
                var decoderType = SelectedDecoderType.Item;
                var server = string.Empty;
                var username = string.Empty;
                var password = string.Empty;
                var timeSync = TimeSyncModeInfo.None;
                var disableAck = false;

                // Types without a case here, such as Tranx3 or LapSnapper, send empty server,
                // username and password, TimeSyncModeInfo.None and disableAck false.
                switch (decoderType)
                {
                    case DecoderType.X2:
                        var x2Settings = DecoderSpecificDetails as MyLapsX2ConnectionDetailsViewModel;
                        if (x2Settings != null)
                        {
                            server = x2Settings.ServerAddress;
                            username = x2Settings.Username;
                            password = x2Settings.Password;
                        }
                        
                        break;
                    case DecoderType.Tranx2:
                    case DecoderType.Tranx2Tcp:
                        var tranxSettings = DecoderSpecificDetails as Tranx2DecoderSpecificDetailsViewModel;
                        if (tranxSettings != null)
                        {
                            timeSync = tranxSettings.SoftwareTimeSync
                                           ? TimeSyncModeInfo.Software
                                           : TimeSyncModeInfo.None;
                        }
                        
                        break;
                    case DecoderType.ChronelecSerial2:
                        var serialSettings = DecoderSpecificDetails as ChronelecSerialConnectionDetailsViewModel;
                        if (serialSettings != null)
                        {
                            server = serialSettings.ComPort;
                            timeSync = serialSettings.SelectedTimeSyncMode;
                            disableAck = serialSettings.DisableAck;
                        }

                        break;
                    case DecoderType.ChronelecEthernet2:
                        var udpSettings = DecoderSpecificDetails as ChronelecUdpConnectionDetailsViewModel;
                        if (udpSettings != null)
                        {
                            // Reverses the split done in the decoder-type setter; a port of 0 is
                            // sent as "address:0".
                            server = $"{udpSettings.DecoderAddress}:{udpSettings.DecoderPort}";
                            timeSync = udpSettings.SelectedTimeSyncMode;
                            disableAck = udpSettings.DisableAck;
                        }

                        break;
                }

                // A missing connection-type selection is sent as PhotocellConnectionType.File, and
                // a null connection string as an empty string.
                var externalPhotoCell = new ExternalPhotocellSettings
                                        {
                                            Type = SelectedExternalPhotocellType.Item,
                                            ConnectionType = SelectedPhotocellConnectionType?.Item ?? PhotocellConnectionType.File,
                                            ConnectionString = PhotocellConnectionString ?? "",
                                            AutoStartClockOnPhotocellStart = AutoStartClockOnPhotocellStart
                                        };

                var result = await _timingServiceClient.Decoder.SaveDecoderSettings(decoderType, server, username, password, timeSync, PhotocellMatchThreshold, disableAck, 
                    externalPhotoCell,
                    Loops.Select(l =>
                            {
                                // SelectedLocation is non-null here because Validate failed on any
                                // row without a location.
                                var locationType = l.SelectedLocation.LoopType;
                                if (l.IncrementLap)
                                {
                                    if (locationType.HasFlag(LoopType.PitEntry) || locationType.HasFlag(LoopType.PitExit))
                                    {
                                        // For example, PitExit with IncrementLap ticked is sent as
                                        // PitExit|FinishLine. A non-pit location ignores IncrementLap.
                                        locationType |= LoopType.FinishLine;
                                    }
                                }
                                
                                // "None" channels go back as empty strings, the reverse of the
                                // mapping in ReloadLoops.
                                return new LoopSettingsInfo
                                       {
                                           LoopId = l.LoopId,
                                           Name = l.Name,
                                           LoopType = locationType,
                                           Sequence = l.SelectedLocation.Sequence,
                                           Disabled = l.Status == "Disabled",
                                           DecoderId = l.DecoderId,
                                           DecoderConnectionDetails = l.ConnectionDetails,
                                           Photocell1Channel = l.Photocell1Channel == _noChannel ? string.Empty : l.Photocell1Channel,
                                           Photocell2Channel = l.Photocell2Channel == _noChannel ? string.Empty : l.Photocell2Channel,
                                           ManTriggerChannel = l.ManTriggerChannel == _noChannel ? string.Empty : l.ManTriggerChannel,
                                           TimeSyncChannel = l.TimeSyncChannel == _noChannel ? string.Empty : l.TimeSyncChannel,
                                       };
                            }).ToArray());

                if (result.Success)
                {
                    // Rebuilds the rows from the loops the service returned, so the grid shows the
                    // saved state rather than the edited rows.
                    ReloadLoops(result.Loops);
                    
                    Message = "Please restart for changes to take affect.";
                }
                else
                {
                    Error = "Error saving changes, " + result.Error;
                }
            }
            catch (Exception ex)
            {
                Error = "Error saving changes, " + ex.Message;
            }
        }
    }
}
