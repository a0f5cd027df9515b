/*
 * Runs the panel where an official sends per-driver eflag notifications and toggles track flags
 * through the timing service client. A typed DriverNumber is resolved against the Competitors
 * dictionary, which is built from the session's competitors and replaced by live results. A chosen
 * notification option is then sent by ApplyNotification through AddDriverNotification. OnActivate
 * subscribes to the service's display, settings, notification, session and result streams and
 * observes them on the dispatcher scheduler; OnDeactivate disposes those subscriptions. Panel
 * visibility is derived from the shared _eflagEnabled and _canEnableEflag fields, while
 * LoadEflagSettings rebuilds the option and flag lists from the service's filter of enabled types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.CommonViews
{
    /// <summary>
    /// State is rebuilt around Caliburn.Micro activation. Subscriptions and the flyout registration
    /// are added in OnActivate and removed in OnDeactivate. The bound collections live for the
    /// whole life of the instance and are emptied and refilled, never replaced.
    /// </summary>
    public class EFlagControlViewModel : ScreenEx
    {
        /// <summary>
        /// Every subscription created in OnActivate is collected here so that OnDeactivate can
        /// dispose and empty the list. Each activation appends a fresh set, so if a set were not
        /// cleared, its handlers would keep running beside the new ones.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly ITimingSettings _timingSettings;
        private readonly IEflagTextFlyoutViewModel _eflagTextFlyout;
        private readonly IMessenger _messenger;
        private readonly ILogger _logger;
        /// <summary>
        /// The Clear command's handler is kept so that one RelayCommand and one menu item exist for
        /// the whole life of the view model.
        /// </summary>
        private readonly Action<NotificationViewModel> _clearAction;
        /// <summary>
        /// This is the single Clear menu item that SelectedNotification adds to and removes from
        /// NotificationContextMenuItems. Equality and Contains checks rely on it being the same
        /// instance every time.
        /// </summary>
        private readonly MenuItemViewModel _clearContextMenuCommand;
        /// <summary>
        /// This is the handler behind the always-present Cancel menu item. It cancels the
        /// right-clicked notification by id through CancelNotification.
        /// </summary>
        private readonly Action<NotificationViewModel> _cancelAction;

        public EFlagControlViewModel(
            ITimingServiceClient timingServiceClient,
            IDispatcherScheduler dispatcherScheduler,
            ITimingSettings timingSettings,
            IEflagTextFlyoutViewModel eflagTextFlyout,
            IMessenger messenger,
            ILogger logger)
        {
            _timingServiceClient = timingServiceClient;
            _dispatcherScheduler = dispatcherScheduler;
            _timingSettings = timingSettings;
            _eflagTextFlyout = eflagTextFlyout;
            _messenger = messenger;
            _logger = logger;

            // These collections are created once and exposed through getter-only properties, so
            // view bindings stay attached. Every later load calls Clear and then refills the same
            // instance.
            Notifications = new BindableCollection<NotificationViewModel>();
            NotificationOptions = new BindableCollection<DriverNotificationOptionViewModel>();
            Flags = new BindableCollection<FlagViewModel>();
            DriverSelection = new BindableCollection<EflagCompetitorSelectionItem>();
            // These delegates are stored in fields so the Clear menu item can be added and removed
            // by reference in SelectedNotification without creating a new instance each time.
            _clearAction = async n => await ClearNotification(n);
            _clearContextMenuCommand = new MenuItemViewModel("Clear", new RelayCommand<NotificationViewModel>(_clearAction));

            _cancelAction = async n => await CancelNotification(n);
            // The menu starts with Cancel only. Clear is appended after it while a playing
            // notification is selected, so Cancel always stays first.
            NotificationContextMenuItems = new BindableCollection<MenuItemViewModel>(new[] {
                new MenuItemViewModel("Cancel",
                    new RelayCommand<NotificationViewModel>(_cancelAction)) });
        }


        /// <summary>
        /// This is set only by OnSessionChanged. Zero means no session, which makes
        /// CanApplyNotification false and skips competitor and notification loads. Before any
        /// session event arrives it keeps the int default of zero.
        /// </summary>
        public int SessionId { get; private set; }

        public IObservableCollection<NotificationViewModel> Notifications { get; }
        public IObservableCollection<DriverNotificationOptionViewModel> NotificationOptions { get; }
        public IObservableCollection<MenuItemViewModel> NotificationContextMenuItems { get; }
        public IObservableCollection<EflagCompetitorSelectionItem> DriverSelection { get; }

        private bool _showDriverSelection;
        /// <summary>
        /// This is true only while the typed number matches several competitors and DriverSelection
        /// holds them. SelectCompetitor and every new DriverNumber hide it again.
        /// </summary>
        public bool ShowDriverSelection
        {
            get => _showDriverSelection;
            set => Set(ref _showDriverSelection, value);
        }

        private bool _showColours;
        /// <summary>
        /// This is written only by the Competitors setter. It is true when at least one number is
        /// shared by more than one competitor.
        /// </summary>
        public bool ShowColours
        {
            get => _showColours;
            set => Set(ref _showColours, value);
        }

        /// <summary>
        /// This is computed with no backing field, so the view sees a new value only when change
        /// notification is raised for it. SelectCompetitor raises it, and SelectCompetitor runs on
        /// every DriverNumber change.
        /// </summary>
        public bool ShowNumberPlate =>
            ShowColours && _selectedCompetitor != null && !string.IsNullOrWhiteSpace(DriverNumber);

        /// <summary>
        /// This is null while no competitor is selected. The null-conditional read keeps the two
        /// colour properties safe when the number is blank, unknown or ambiguous.
        /// </summary>
        public string NumberPlateBackgroundColour => _selectedCompetitor?.BackgroundColour;
        public string NumberPlateTextColour => _selectedCompetitor?.TextColour;

        private NotificationViewModel _selectedNotification;
        public NotificationViewModel SelectedNotification
        {
            get => _selectedNotification;
            // The Clear menu entry is only offered while the selected notification is playing. The
            // Contains check stops the shared item from being added twice when selection moves
            // between two playing notifications.
            set
            {
                // The field is set first so that bindings see the new selection before the context
                // menu is adjusted for it.
                Set(ref _selectedNotification, value);

                // IsPlaying is read only here, when the selection is made. The menu shows the
                // notification's playing state at that moment.
                if (value != null && value.IsPlaying)
                {
                    if (!NotificationContextMenuItems.Contains(_clearContextMenuCommand))
                    {
                        NotificationContextMenuItems.Add(_clearContextMenuCommand);
                    }
                }
                else
                {
                    // Removing an item that is not in the collection does nothing. This branch
                    // therefore also covers a null selection and a selection that never had Clear
                    // added.
                    NotificationContextMenuItems.Remove(_clearContextMenuCommand);
                }
            }
        }

        private DriverNotificationOptionViewModel _selectedNotificationOption;
        public DriverNotificationOptionViewModel SelectedNotificationOption
        {
            get => _selectedNotificationOption;
            set
            {
                // The option is stored before the other two calls, because CanApplyNotification
                // and UpdateExistingNotificationsText both read SelectedNotificationOption.
                Set(ref _selectedNotificationOption, value);
                NotifyOfPropertyChange(nameof(CanApplyNotification));
                UpdateExistingNotificationsText();
            }
        }

        public IObservableCollection<FlagViewModel> Flags { get; }

        private string _driverNumber;
        /// <summary>
        /// Every change of the typed number restarts selection. A single match is selected
        /// directly. Several matches are offered in DriverSelection for the official to pick. No
        /// match leaves no competitor selected and marks the number invalid.
        /// </summary>
        public string DriverNumber
        {
            get => _driverNumber;
            set
            {
                // The number is stored before the lookup, so that DriverName and
                // CanApplyNotification read the new text when notified below.
                Set(ref _driverNumber, value);

                // The candidate list from the previous number is emptied first, so it never mixes
                // matches for two different inputs.
                DriverSelection.Clear();
                ShowDriverSelection = false;

                // Example with Competitors holding "12" for one entry and "7" for two entries.
                // Typing "12" selects that single competitor. Typing "7" lists both in
                // DriverSelection. Typing "99" returns null and marks the number invalid.
                var competitor = LookupDriver(value);

                // A null result covers three cases: a blank number, competitors not loaded yet,
                // and no key match. Each of them clears the selection.
                if (competitor == null)
                {
                    // With no competitor the invalid indicator shows. CanApplyNotification can
                    // still be true, so an unknown number can be sent with race competitor id 0.
                    SelectCompetitor(null);
                }
                else if (competitor.Count == 1)
                {
                    // Lists in Competitors come from lookup groups and so never hold zero entries.
                    // A count other than one therefore means two or more candidates.
                    var single = competitor.First();
                    SelectCompetitor(single);
                }
                else
                {
                    // With several candidates nothing is picked automatically, so the
                    // queue-position message and number plate wait until SelectCompetitor is
                    // called from the selection list.
                    SelectCompetitor(null);
                    // The list was cleared above, so after this it holds exactly the candidates
                    // for the current number.
                    DriverSelection.AddRange(competitor);
                    ShowDriverSelection = true;
                }

                NotifyOfPropertyChange(nameof(CanApplyNotification));
                NotifyOfPropertyChange(nameof(DriverName));
                UpdateExistingNotificationsText();
            }
        }

        /// <summary>
        /// This is null when the number is blank, unknown or ambiguous and not yet picked. Only
        /// SelectCompetitor writes it, and SelectCompetitor raises change notification for every
        /// property that reads it.
        /// </summary>
        private EflagCompetitorSelectionItem _selectedCompetitor;

        /// <summary>
        /// Passing null clears the selection. The OK and invalid indicators are driven by whether
        /// the item has a non-blank name, so they are always opposites of each other.
        /// </summary>
        public void SelectCompetitor(EflagCompetitorSelectionItem item)
        {
            _selectedCompetitor = item;
            // The candidate list is hidden here as well. Picking an entry from DriverSelection
            // therefore closes the list, and so does the automatic single-match path.
            ShowDriverSelection = false;
            // Example: an item named "A. Driver" gives OK true and invalid false. A null item, or
            // one with a blank name, gives OK false and invalid true.
            ShowNumberOk = !string.IsNullOrWhiteSpace(item?.CompetitorName);
            ShowNumberInvalid = string.IsNullOrWhiteSpace(item?.CompetitorName);
            NotifyOfPropertyChange(nameof(CanApplyNotification));
            NotifyOfPropertyChange(nameof(DriverName));
            NotifyOfPropertyChange(nameof(ShowNumberPlate));
            NotifyOfPropertyChange(nameof(NumberPlateBackgroundColour));
            NotifyOfPropertyChange(nameof(NumberPlateTextColour));
            UpdateExistingNotificationsText();
        }

        /// <summary>
        /// There are three outcomes: the selected competitor's name; a prompt when the number is
        /// blank; or "Unknown driver number". The last also covers an ambiguous number not yet
        /// picked and a selected item whose name is null.
        /// </summary>
        public string DriverName => _selectedCompetitor?.CompetitorName ??
                                    (string.IsNullOrWhiteSpace(DriverNumber) ? "Enter driver number" : "Unknown driver number");

        private string _message;
        public string Message
        {
            get => _message;
            set => Set(ref _message, value);
        }

        private bool _showNumberOk;
        public bool ShowNumberOk
        {
            get => _showNumberOk;
            set
            {
                Set(ref _showNumberOk, value);
                NotifyOfPropertyChange(nameof(CanApplyNotification));
            }
        }

        private bool _showWrapper;
        /// <summary>
        /// The three panel flags below are written only by UpdatePanelState, from _eflagEnabled,
        /// _canEnableEflag and the local timing setting.
        /// </summary>
        public bool ShowWrapper
        {
            get => _showWrapper;
            set => Set(ref _showWrapper, value);
        }

        private bool _showFlagsPanel;
        public bool ShowFlagsPanel
        {
            get => _showFlagsPanel;
            set => Set(ref _showFlagsPanel, value);
        }

        private bool _showEnablePanel;
        public bool ShowEnablePanel
        {
            get => _showEnablePanel;
            set => Set(ref _showEnablePanel, value);
        }

        private bool _showNumberInvalid;
        public bool ShowNumberInvalid
        {
            get => _showNumberInvalid;
            set => Set(ref _showNumberInvalid, value);
        }

        private string _comment;
        /// <summary>
        /// The comment is read when AddDriverNotification sends a request and goes out with
        /// whichever option is applied. It is cleared only after a successful send.
        /// </summary>
        public string Comment
        {
            get => _comment;
            set => Set(ref _comment, value);
        }

        /// <summary>
        /// This does not require a resolved competitor. An unknown number can still be sent, and
        /// ApplyNotification then passes race competitor id 0 with the raw typed number.
        /// </summary>
        public bool CanApplyNotification =>
            SessionId > 0 && SelectedNotificationOption != null && !string.IsNullOrWhiteSpace(DriverNumber);

        /// <summary>
        /// Each option's Apply closure captures its own type constant and calls
        /// AddDriverNotification with it. The list is rebuilt on every settings load, so the
        /// instances and closures are fresh each time. Where is lazy, so the filter is checked when
        /// AddRange enumerates the result in LoadEflagSettings. A null filter then throws inside
        /// that method's try and is logged.
        /// </summary>
        private IEnumerable<DriverNotificationOptionViewModel> BuildNotificationOptions(int[] filter)
        {
            // `filter` param contains list of currently enabled notification types

            var allOptions = new List<DriverNotificationOptionViewModel>
            {
                new DriverNotificationOptionViewModel
                {
                    // The warning-style types share WarningFlag.png. Types listed further down use
                    // an image named after the type, and GetNotificationImage follows the same
                    // pattern for loaded notifications.
                    NotificationType = DriverNotificationType.Contact,
                    Image = GetImageUri("WarningFlag.png"),
                    Text = "Contact",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.Contact)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.Kerbs,
                    Image = GetImageUri("WarningFlag.png"),
                    Text = "Kerb",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.Kerbs)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.Flags,
                    Image = GetImageUri("WarningFlag.png"),
                    Text = "Flags",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.Flags)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.TrackLimits,
                    Image = GetImageUri("WarningFlag.png"),
                    Text = "Track Limits",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.TrackLimits)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.Cones,
                    Image = GetImageUri("WarningFlag.png"),
                    Text = "Cone",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.Cones)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.OTY,
                    Image = GetImageUri("WarningFlag.png"),
                    Text = "OTY",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.OTY)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.Warning,
                    Image = GetImageUri("WarningFlag.png"),
                    Text = "Warning",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.Warning)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.BlackFlag,
                    Image = GetImageUri("BlackFlag.png"),
                    Text = "Black Flag",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.BlackFlag)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.ConePenalty,
                    Image = GetImageUri("ConePenalty.png"),
                    Text = "Cone Penalty",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.ConePenalty)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.Penalty,
                    Image = GetImageUri("Penalty.png"),
                    Text = "Penalty",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.Penalty)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.Mechanical,
                    Image = GetImageUri("Mechanical.png"),
                    Text = "Mechanical",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.Mechanical)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.Visor,
                    Image = GetImageUri("Visor.png"),
                    Text = "Visor",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.Visor)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.UnderInvestigation,
                    Image = GetImageUri("UnderInvestigation.png"),
                    Text = "Under investigation",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.UnderInvestigation)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.NoFurtherAction,
                    Image = GetImageUri("NoFurtherAction.png"),
                    Text = "No further action",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.NoFurtherAction)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.DriveThrough,
                    Image = GetImageUri("DriveThrough.png"),
                    Text = "Drive through",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.DriveThrough)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.Knob,
                    Image = GetImageUri("Knob.png"),
                    Text = "Knob",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.Knob)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.Blocking,
                    Image = GetImageUri("Blocking.png"),
                    Text = "Blocking",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.Blocking)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.Weaving,
                    Image = GetImageUri("Weaving.png"),
                    Text = "Weaving",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.Weaving)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.CalmDown,
                    Image = GetImageUri("CalmDown.png"),
                    Text = "Calm down",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.CalmDown)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.Pedals,
                    Image = GetImageUri("Pedals.png"),
                    Text = "Pedals",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.Pedals)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.Abc,
                    Image = GetImageUri("Abc.png"),
                    Text = "ABC",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.Abc)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.ComeIn,
                    Image = GetImageUri("ComeIn.png"),
                    Text = "Come in",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.ComeIn)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.Service,
                    Image = GetImageUri("Service.png"),
                    Text = "Service",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.Service)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.NoBumping,
                    Image = GetImageUri("NoBumping.png"),
                    Text = "No Bumping",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.NoBumping)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.TxFail,
                    Image = GetImageUri("TxFail.png"),
                    Text = "Tx Fail",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.TxFail)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.PenaltyThreeSeconds,
                    Image = GetImageUri("3SPenalty.png"),
                    Text = "3S Penalty",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.PenaltyThreeSeconds)
                },
                new DriverNotificationOptionViewModel
                {
                    NotificationType = DriverNotificationType.PenaltyFiveSeconds,
                    Image = GetImageUri("5SPenalty.png"),
                    Text = "5S Penalty",
                    Apply = async (rc, num) => await AddDriverNotification(rc, num, DriverNotificationType.PenaltyFiveSeconds)
                }
            };

            // The filter holds the integer values of the notification types currently enabled.
            // Options whose type is absent are hidden, and the result keeps the order of this
            // list.
            return allOptions.Where(n => filter.Contains((int)n.NotificationType));
        }

        /// <summary>
        /// Every flag gets ToggleFlag as its handler, so a toggle in the view goes straight to the
        /// service for the current SessionId. The active state shown on each flag is set separately
        /// by OnCurrentNotificationChanged.
        /// </summary>
        private IEnumerable<FlagViewModel> BuildFlags(int[] filter)
        {
            // The order of this array is the order in which flags appear, because the filter keeps
            // order and AddRange appends.
            var allOptions = new[]
            {
                new FlagViewModel(NotificationFlagTypeInfo.FlashingGreenFlag, "Flashing Green Flag", GetImageUri("FlashingGreenFlag.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.StationaryGreenFlag, "Stationary Green Flag", GetImageUri("GreenFlag.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.FlashingYellowFlag, "Flashing Yellow Flag", GetImageUri("FlashingYellowFlag.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.StationaryYellowFlag, "Stationary Yellow Flag", GetImageUri("YellowFlag.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.FlashingBlueFlag, "Flashing Blue Flag", GetImageUri("FlashingBlueFlag.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.StationaryBlueFlag, "Stationary Blue Flag", GetImageUri("BlueFlag.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.FalseStart, "False start", GetImageUri("FalseStart.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.FlashingRedFlag, "Flashing Red flag", GetImageUri("FlashingRedFlag.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.StationaryRedFlag, "Stationary Red flag", GetImageUri("RedFlag.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.SlipperyFlag, "Slippery Flag", GetImageUri("SlipperyFlag.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.BattenburgFlag, "Battenburg Flag", GetImageUri("BattenburgFlag.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.RedLights, "Red lights", GetImageUri("RedLights.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.StartLights, "Start lights", GetImageUri("StartLights.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.FinalLap, "Final lap", GetImageUri("FinalLap.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.ChequeredFlag, "Chequered flag", GetImageUri("ChequeredFlag.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.PoleDriverSlowDown, "Pole driver slow", GetImageUri("PoleDriverSlowDown.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.SlowDown, "Slow down", GetImageUri("SlowDown.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.StayInFormation, "Stay in formation", GetImageUri("StayInFormation.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.EnginesOff, "Engines off", GetImageUri("EnginesOff.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.StartEngines, "Start engines", GetImageUri("StartEngines.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.CIKMoveOver, "CIK move over", GetImageUri("CIKMoveOver.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.FuelBayOpen, "Fuel bay open", GetImageUri("FuelBayOpen.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.FuelBayClosed, "Fuel bay closed", GetImageUri("FuelBayClosed.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.NationalFlag, "National flag", GetImageUri("NationalFlag.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.FlashingWhiteFlag, "Flashing White Flag", GetImageUri("FlashingWhiteFlag.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.StationaryWhiteFlag, "Stationary White Flag", GetImageUri("StationaryWhiteFlag.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.Slow, "Slow", GetImageUri("Slow.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.ClearGrid, "Clear Grid", GetImageUri("ClearGrid.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.CIKStartLights, "CIK Start Lights", GetImageUri("CikStartLights.png"), ToggleFlag),
                new FlagViewModel(NotificationFlagTypeInfo.CIKStartAbort, "CIK Start Abort", GetImageUri("CikStartAbort.png"), ToggleFlag),

            };

            // This uses the same filter array as notification options, compared against the flag
            // type's integer value.
            return allOptions.Where(f => filter.Contains((int)f.Type));
        }

        /// <summary>
        /// The form is reset only when the service reports success, so a rejected or failed request
        /// keeps the number, comment and type for a retry. Exceptions are logged, not rethrown, so
        /// callers awaiting this never see a failure.
        /// </summary>
        private async Task AddDriverNotification(int raceCompetitorId, string competitorNumber, DriverNotificationType type)
        {
            try
            {
                // SessionId and Comment are read at call time, so the request carries the comment
                // as it stands when Apply is pressed.
                var response = await _timingServiceClient.DriverNotification.AddDriverNotification(SessionId, raceCompetitorId, competitorNumber, Comment, type);

                // If the response is not successful, nothing is logged or changed and the form
                // keeps its values. Only an exception reaches the logger.
                if (response.Success)
                {
                    // Setting these to null runs their setters, which clear the driver selection
                    // and recompute CanApplyNotification and the queue-position message.
                    DriverNumber = null; // clear the field
                    // Clearing the comment and option after the number also clears the
                    // queue-position message and disables Apply until a new type is chosen.
                    Comment = null;
                    SelectedNotificationOption = null;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error adding driver notification", ex);
            }
        }

        /// <summary>
        /// A true state posts AddNotificationFlag and a false state posts ClearFlag for the current
        /// session. This method does not change any flag's visual state; that comes back through
        /// the CurrentNotificationChanged stream.
        /// </summary>
        public async Task ToggleFlag(NotificationFlagTypeInfo type, bool currentState)
        {
            try
            {
                if (currentState)
                {
                    await _timingServiceClient.DriverNotification.AddNotificationFlag(SessionId, type);
                }
                else
                {
                    await _timingServiceClient.DriverNotification.ClearFlag(SessionId, type);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error toggling flag {type} [{!currentState}]", ex);
            }
        }

        public async Task ClearCurrentNotification()
        {
            try
            {
                // ShowText notifications are cleared without a specific id, unlike ClearNotification
                // below, which targets one entry.
                await _timingServiceClient.DriverNotification.ClearCurrentNotification(DriverNotificationType.ShowText, null);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the view gets no feedback when clearing fails.
                _logger.Error("Error clearing notification", ex);
            }
        }

        /// <summary>
        /// The flyout opened here is registered with the messenger in OnActivate and unregistered
        /// in OnDeactivate.
        /// </summary>
        public void ShowText()
        {
            _eflagTextFlyout.Show();
        }

        /// <summary>
        /// The notification is cancelled by id only. The visible list is not touched here. It
        /// refreshes when DriverNotificationsChanged fires and LoadNotifications rebuilds it
        /// without cancelled entries.
        /// </summary>
        private async Task CancelNotification(NotificationViewModel notificationViewModel)
        {
            try
            {
                await _timingServiceClient.DriverNotification.CancelNotification(notificationViewModel.DriverNotificationId);
            }
            catch (Exception ex)
            {
                _logger.Error("Error cancelling notification", ex);
            }
        }

        /// <summary>
        /// This is reachable only through the Clear menu item, which is offered while the selected
        /// notification is playing. It sends that notification's own type and id, unlike
        /// ClearCurrentNotification.
        /// </summary>
        private async Task ClearNotification(NotificationViewModel notificationViewModel)
        {
            try
            {
                await _timingServiceClient.DriverNotification.ClearCurrentNotification(
                    notificationViewModel.Type,
                    notificationViewModel.DriverNotificationId);
            }
            catch (Exception ex)
            {
                _logger.Error("Error clearing notification", ex);
            }
        }

        /// <summary>
        /// The message shows the position the next notification would take, counting the
        /// non-cancelled notifications already loaded for the same competitor and type. For
        /// example, two queued "Kerb" notifications for this competitor gives the position for 3
        /// followed by " notification". With no competitor or no type selected, the message is
        /// cleared.
        /// </summary>
        private void UpdateExistingNotificationsText()
        {
            if (_selectedCompetitor == null || SelectedNotificationOption == null)
            {
                Message = null;
                return;
            }

            // The count is recomputed when the competitor, number or option changes, not when
            // Notifications is reloaded. It matches on RaceCompetitorId, so notifications stored
            // with id 0 never count for a selected competitor.
            var notificationCount = Notifications
                .Where(x => x.RaceCompetitorId == _selectedCompetitor.RaceCompetitorId &&
                            x.Type == SelectedNotificationOption.NotificationType)
                .ToList().Count;

            // The message to display is the position the next notification of this type will appear in the queue
            Message = $"{(notificationCount + 1).ToPosition()} notification";
        }

        /// <summary>
        /// Attempt to lookup a driver by number.
        /// </summary>
        private IReadOnlyCollection<EflagCompetitorSelectionItem> LookupDriver(string value)
        {
            var competitors = Competitors;
            // A missing dictionary occurs before the first competitor load and right after a
            // session change.
            if (competitors == null || string.IsNullOrWhiteSpace(value)) return null;

            var key = value.Trim().ToUpperInvariant();
            // Lookups only hit when the key is normalised the same way: trimmed and upper-cased
            // invariantly, matching the keys built from session competitors and results. For
            // example, " 12a " finds key "12A". A null return means "no match" and is treated the
            // same as an empty or whitespace number.
            return competitors.TryGetValue(key, out var match) ? match : null;
        }

        public async Task EnableEflagDisplay()
        {
            try
            {
                // The display name must match the Type filter used on DisplayStateChanged in
                // OnActivate. The panel updates come from that stream rather than from this
                // response.
                var r = await _timingServiceClient.EnableDisplay("Driver Notification");

                // The outcome of enabling is ignored here. Panel changes arrive through the
                // filtered DisplayStateChanged subscription.
                if (!r.Success)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                // An exception is only logged, and the enable panel stays as it was.
                _logger.Error("Error enabling eflag display", ex);
            }
        }

        /// <summary>
        /// Subscriptions are created on every activation and disposed in OnDeactivate, so they must
        /// stay paired. All handlers are marshalled to the dispatcher scheduler because they touch
        /// bound collections.
        /// </summary>
        protected override async void OnActivate()
        {
            base.OnActivate();

            // All seven subscriptions are added in one call, so they are created and later
            // disposed as one set.
            _subscriptions.AddRange(
                _timingServiceClient.DisplayStateChanged
                    .Where(x => x.Type == "Driver Notification")
                    .DistinctUntilChanged(x => x.Enabled)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x => await SetPanelStates(x.Enabled, x.CanEnable)),

                _timingServiceClient.EflagSettingsChanged
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x =>
                    {
                        // A settings change reloads the options. Flags are rebuilt only if the
                        // flags panel is currently shown.
                        await OnSettingsChanged();
                    }),

                _timingServiceClient.DriverNotification.DriverNotificationsChanged
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x => await OnNotificationsChanged()),

                _timingServiceClient.DriverNotification.CurrentNotificationChanged
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(x => OnCurrentNotificationChanged(x.NotificationType, x.Number1, x.Number2)),

                _timingServiceClient.SessionChanged
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x => await OnSessionChanged(x.OldSessionId, x.Session)),

                _timingServiceClient.SessionResultChanged
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(x => OnResultChanged(x.Result)),

                _timingSettings.SettingChanged
                    .ObserveOn(_dispatcherScheduler)
                    .Where(x => x == TimingSettingKey.ShowNotificationsPanel)
                    .Subscribe(async x =>
                    {
                        await UpdatePanelState();
                    })
            );

            // The text flyout must be registered before ShowText can display it, and OnDeactivate
            // sends the matching unregister.
            _messenger.Send(new RegisterFlyout { FlyoutViewModel = _eflagTextFlyout });

            // The initial panel state is read directly because the display-state stream only
            // reports changes.
            var settings = await _timingServiceClient.DriverNotification.GetSettings();
            // This sets the same shared fields that the display-state stream sets, so the initial
            // state and later updates go through one path.
            await SetPanelStates(settings.EflagEnabled, settings.CanEnableEflag);
            // This uses the current SessionId. Before any session event it is 0, and the service
            // is asked for notifications of session 0.
            await LoadNotifications();

            // This resets any number or selection left over from a previous activation.
            DriverNumber = null;
            SelectedNotification = null;
        }

        private async Task OnSettingsChanged()
        {
            // ShowFlagsPanel mirrors _eflagEnabled as last set by UpdatePanelState, so flags are
            // rebuilt only while eflag is enabled.
            await LoadEflagSettings(ShowFlagsPanel);
        }

        private bool _eflagEnabled;
        private bool _canEnableEflag;

        /// <summary>
        /// Both sources of display state, the stream and the initial GetSettings in OnActivate,
        /// store their values here before the panels are recomputed.
        /// </summary>
        private async Task SetPanelStates(bool isEnabled, bool canEnable)
        {
            _eflagEnabled = isEnabled;
            _canEnableEflag = canEnable;
            await UpdatePanelState();
        }

        /// <summary>
        /// The wrapper stays visible if eflag is enabled, can be enabled, or the local
        /// ShowNotificationsPanel setting is on. The enable panel only appears while the display is
        /// off but can be switched on.
        /// </summary>
        private async Task UpdatePanelState()
        {
            // Options and flags are loaded before the visibility flags change, so the flags panel
            // shows freshly built flags when it appears. Example: enabled false, canEnable true
            // and the setting off give a visible wrapper, a hidden flags panel and a visible
            // enable panel.
            await LoadEflagSettings(_eflagEnabled);
            ShowWrapper = _eflagEnabled || _canEnableEflag || _timingSettings.ShowNotificationsPanel;
            ShowFlagsPanel = _eflagEnabled;
            ShowEnablePanel = !_eflagEnabled && _canEnableEflag;
        }

        private bool _loadingSettings;

        /// <summary>
        /// This is a re-entrancy guard. While a load is awaiting the service, further calls return
        /// immediately rather than queueing, so a settings change that arrives mid-load is not
        /// applied by this call.
        /// </summary>
        private async Task LoadEflagSettings(bool isEnabled)
        {
            if (_loadingSettings)
            {
                return;
            }

            try
            {
                _loadingSettings = true;
                // This is a second GetSettings call, separate from the one in OnActivate. It uses
                // its Filter to choose which options and flags to build.
                var args = await _timingServiceClient.DriverNotification.GetSettings();

                if (args != null)
                {
                    // Options are rebuilt on every successful load, whether or not eflag is
                    // enabled.
                    NotificationOptions.Clear();
                    NotificationOptions.AddRange(BuildNotificationOptions(args.Filter));

                    // Flags are only rebuilt when eflag is enabled. When it is disabled, the
                    // previous Flags list is left in place, but the flags panel is hidden by
                    // UpdatePanelState.
                    if (isEnabled)
                    {
                        Flags.Clear();
                        Flags.AddRange(BuildFlags(args.Filter));
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error loading eflag settings", ex);
            }
            finally
            {
                // The flag is reset in finally, so an exception from the service or the builders
                // cannot leave later loads blocked for good.
                _loadingSettings = false;
            }
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            // Each subscription is disposed, and then the list is emptied so that the next
            // OnActivate starts from none.
            _subscriptions.ForEach(d => d.SafeDispose());
            _subscriptions.Clear();
            _messenger.Send(new UnregisterFlyout { FlyoutViewModel = _eflagTextFlyout });
        }

        private async Task OnSessionChanged(int oldSessionId, SessionInfo session)
        {
            // A null session resets SessionId to 0 and clears competitors and notifications.
            // Nothing is reloaded then, because CanApplyNotification and the loads require a
            // positive session.
            if (session == null || session.SessionId != SessionId)
            {
                SessionId = session?.SessionId ?? 0;
                // Assigning null through the property also sets ShowColours to false.
                Competitors = null;
                Notifications.Clear();

                if (SessionId > 0)
                {
                    // Competitors are loaded before notifications. Each load handles its own
                    // failure, so a failed competitor load does not stop the notification load.
                    await LoadCompetitors();
                    await LoadNotifications();
                }
            }
        }

        private async Task LoadCompetitors()
        {
            try
            {
                // Example: competitors with Number "12", Number "12", and blank Number with
                // KartNumber "7a" give keys "12" with two entries and "7A" with one. ShowColours
                // then becomes true.
                var response = await _timingServiceClient.GetSessionCompetitors(SessionId);

                if (response.Success)
                {
                    // Keys use the competitor Number when it has text and the KartNumber
                    // otherwise, upper-cased. Entries with neither are filtered out first, so the
                    // key selector never yields a null key, which ToDictionary would reject.
                    // Several competitors sharing one number land in the same list.
                    Competitors = response.SessionCompetitors
                        .Where(x => !string.IsNullOrWhiteSpace(string.IsNullOrWhiteSpace(x.Number)
                            ? x.KartNumber
                            : x.Number))
                        .ToLookup(x => !string.IsNullOrWhiteSpace(x.Number)
                            ? x.Number.ToUpperInvariant()
                            : x.KartNumber?.ToUpperInvariant())
                        .ToDictionary(x => x.Key,
                            x => x.Select(c => new EflagCompetitorSelectionItem(
                                c.RaceCompetitorId,
                                x.Key,
                                c.Name,
                                c.NumberBgColour,
                                c.NumberFgColour)
                            ).ToList());
                }
                else
                {
                    // On failure Competitors keeps its previous value. After a session change that
                    // value is null, so every number then counts as unknown.
                    _logger.WarnFormat("Error loading competitors for session {0}. {1}", SessionId, response.Error);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error loading compeitors for session {SessionId}", ex);
            }
        }

        private void OnResultChanged(SessionCurrentResult result)
        {
            // A non-empty, available result is needed. An empty result therefore never clears the
            // competitors that were loaded from the session.
            if (result.ResultAvailable && result.Result.Any())
            {
                // This replaces the list loaded from the session whenever a non-empty result
                // arrives. An empty or unavailable result leaves the previous dictionary in place.
                // Unmapped transponder rows are dropped. Here keys are also trimmed, so " 7" and
                // "7" group together.
                Competitors = result.Result
                    .Where(x => !x.IsUnmappedTx && (!string.IsNullOrWhiteSpace(x.CompetitorNumber) || !string.IsNullOrWhiteSpace(x.KartNumber)))
                    .ToLookup(x => !string.IsNullOrWhiteSpace(x.CompetitorNumber) ? x.CompetitorNumber.Trim().ToUpperInvariant() : x.KartNumber.Trim().ToUpperInvariant())
                    .ToDictionary(x => x.Key,
                        x => x.Select(c => new EflagCompetitorSelectionItem(
                            c.RaceCompetitorId,
                            x.Key,
                            c.CompetitorName,
                            c.NumberBgColour,
                            c.NumberFgColour)
                        ).ToList());
            }
        }

        /// <summary>
        /// Keys are normalised competitor or kart numbers, and each list holds every competitor
        /// sharing that key. Assign through Competitors so that ShowColours stays in step.
        /// </summary>
        private Dictionary<string, List<EflagCompetitorSelectionItem>> _competitors;

        private Dictionary<string, List<EflagCompetitorSelectionItem>> Competitors
        {
            get => _competitors;
            set
            {
                _competitors = value;
                // Number-plate colours are only shown when at least one number maps to more than
                // one competitor. In that case the colours are what tells the entries apart; with
                // all numbers unique they stay hidden.
                ShowColours = _competitors != null && _competitors.Any(x => x.Value.Count > 1);
            }
        }


        private void OnCurrentNotificationChanged(DriverNotificationType type, string number1, string number2)
        {
            // Only flags currently built are updated. Flags excluded by the settings filter get no
            // state change.
            foreach (var flag in Flags)
            {
                // This compares the notification type against the flag type by casting, so it only
                // matches where the two enums share numeric values. Exactly the flag equal to the
                // current notification is marked active, and all others are reset.
                flag.UpdateState(flag.Type == (NotificationFlagTypeInfo)type);
            }
        }

        private async Task OnNotificationsChanged()
        {
            await LoadNotifications();
        }

        private async Task LoadNotifications()
        {
            try
            {
                // The request uses the SessionId current at call time, and the result replaces the
                // whole list.
                var response = await _timingServiceClient.DriverNotification.GetNotifications(SessionId);

                if (response.Success)
                {
                    // The list is cleared only after a successful response, so a failed reload
                    // keeps the previous notifications on screen.
                    Notifications.Clear();

                    // Cancelled notifications are left out, which also keeps them out of the
                    // queue-position count. The list is rebuilt completely on every change rather
                    // than patched.
                    foreach (var notification in response.Notifications.Where(x => !x.IsCancelled.IsTrue()))
                    {
                        // The message joins the type label and the service text, for example Kerbs
                        // with "lap 3" gives "Kerbs - lap 3". A type with no label gives " - lap
                        // 3".
                        Notifications.Add(new NotificationViewModel
                        {
                            DriverNotificationId = notification.DriverNotificationId,
                            CompetitorNumber = notification.CompetitorNumber,
                            CompetitorName = notification.CompetitorName,
                            NumberPlateColour = notification.NumberPlateColour,
                            NumberPlateTextColour = notification.NumberPlateTextColour,
                            Type = notification.NotificationType,
                            Message = GetNotificationMessage(notification.NotificationType) + " - " +
                                      notification.NotificationMessage
                            ,
                            RaceCompetitorId = notification.RaceCompetitorId,
                            WarningIssued = notification.RequestedTime,
                            WarningDisplayed = notification.DisplayStartTime,
                            WarningDismissed = notification.DisplayEndTime,
                            Image = GetNotificationImage(notification.NotificationType)
                        });
                    }
                }
                else
                {
                    _logger.WarnFormat("Error loading notifications for session {0}. {1}", SessionId, response.Error);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error loading notifications for session {SessionId}", ex);
            }
        }

        public async Task ApplyNotification()
        {
            try
            {
                // Zero stands for "no matched competitor"; the typed number is still sent so the
                // notification can target it.
                var rc = _selectedCompetitor?.RaceCompetitorId ?? 0;
                // The type is passed directly rather than through the option's Apply delegate.
                // AddDriverNotification logs its own failures, so this catch sees only exceptions
                // raised before or around the call.
                await AddDriverNotification(rc, DriverNumber, SelectedNotificationOption.NotificationType);
            }
            catch (Exception ex)
            {
                // The log records session, competitor id and number so a failed send can be
                // matched to the form state.
                _logger.Error($"Error applying notification [sid: {SessionId}, rc: {_selectedCompetitor?.RaceCompetitorId ?? 0}, dn: {DriverNumber}]", ex);
            }
        }

        private string GetNotificationImage(DriverNotificationType notificationType)
        {
            switch (notificationType)
            {
                // KerbPenalty and ContactPenalty are not offered by BuildNotificationOptions, but
                // they can still appear in loaded notifications and need an image.
                case DriverNotificationType.Penalty:
                case DriverNotificationType.KerbPenalty:
                case DriverNotificationType.ContactPenalty:
                case DriverNotificationType.ConePenalty:
                    return GetImageUri("Penalty.png");
                case DriverNotificationType.OTY:
                case DriverNotificationType.Contact:
                case DriverNotificationType.Kerbs:
                case DriverNotificationType.Cones:
                case DriverNotificationType.Warning:
                case DriverNotificationType.Flags:
                case DriverNotificationType.TrackLimits:
                    return GetImageUri("WarningFlag.png");
                case DriverNotificationType.FlashingYellowFlag:
                    return GetImageUri("FlashingYellowFlag.png");
                case DriverNotificationType.StationaryYellowFlag:
                    return GetImageUri("YellowFlag.png");
                case DriverNotificationType.FlashingBlueFlag:
                    return GetImageUri("FlashingBlueFlag.png");
                case DriverNotificationType.StationaryBlueFlag:
                    return GetImageUri("BlueFlag.png");
                case DriverNotificationType.FlashingGreenFlag:
                    return GetImageUri("FlashingGreenFlag.png");
                case DriverNotificationType.StationaryGreenFlag:
                    return GetImageUri("GreenFlag.png");
                case DriverNotificationType.FlashingRedFlag:
                    return GetImageUri("FlashingRedFlag.png");
                case DriverNotificationType.StationaryRedFlag:
                    return GetImageUri("RedFlag.png");
                case DriverNotificationType.FlashingWhiteFlag:
                    return GetImageUri("FlashingWhiteFlag.png");
                case DriverNotificationType.StationaryWhiteFlag:
                    return GetImageUri("StationaryWhiteFlag.png");
                case DriverNotificationType.DriveThrough:
                    return GetImageUri("DriveThrough.png");
                case DriverNotificationType.UnderInvestigation:
                    return GetImageUri("UnderInvestigation.png");
                case DriverNotificationType.PenaltyThreeSeconds:
                    return GetImageUri("3SPenalty.png");
                case DriverNotificationType.PenaltyFiveSeconds:
                    return GetImageUri("5SPenalty.png");
                // Types not listed fall back to an image named after the enum value, for example
                // Visor gives "Visor.png". A new type therefore needs a matching image resource
                // with that name.
                default:
                    return GetImageUri($"{notificationType}.png");
            }
        }

        /// <summary>
        /// Types not listed, such as Blocking, Weaving or ComeIn, return an empty label, so their
        /// list entries show only the text after the separator.
        /// </summary>
        private string GetNotificationMessage(DriverNotificationType notificationType)
        {
            switch (notificationType)
            {
                case DriverNotificationType.BattenburgFlag:
                    return "Full course yellow";
                case DriverNotificationType.BlackFlag:
                    return "Black Flag";
                case DriverNotificationType.FlashingBlueFlag:
                case DriverNotificationType.StationaryBlueFlag:
                    return "Blue Flag";
                case DriverNotificationType.FlashingWhiteFlag:
                case DriverNotificationType.StationaryWhiteFlag:
                    return "White Flag";
                case DriverNotificationType.ChequeredFlag:
                    return "Race end";
                case DriverNotificationType.ConePenalty:
                    return "Cone Penalty";
                case DriverNotificationType.ContactPenalty:
                    return "Contact Penalty";
                case DriverNotificationType.KerbPenalty:
                    return "Kerb Penalty";
                case DriverNotificationType.Penalty:
                    return "Penalty";
                case DriverNotificationType.Cones:
                    return "Cones";
                case DriverNotificationType.Contact:
                    return "Contact";
                case DriverNotificationType.Kerbs:
                    return "Kerbs";
                case DriverNotificationType.Flags:
                    return "Flags";
                case DriverNotificationType.OTY:
                    return "OTY";
                case DriverNotificationType.Warning:
                    return "Warning";
                case DriverNotificationType.FalseStart:
                    return "False start";
                case DriverNotificationType.LastLap:
                    return "Final Lap";
                case DriverNotificationType.FlashingGreenFlag:
                case DriverNotificationType.StationaryGreenFlag:
                    return "Green Flag";
                case DriverNotificationType.Mechanical:
                    return "Mechanical";
                case DriverNotificationType.Knob:
                    return "Knob";
                case DriverNotificationType.Visor:
                    return "Visor";
                case DriverNotificationType.TrackLimits:
                    return "Track Limits";
                case DriverNotificationType.FlashingRedFlag:
                case DriverNotificationType.StationaryRedFlag:
                    return "Red flag";
                case DriverNotificationType.SlipperyFlag:
                    return "Slippery";
                case DriverNotificationType.StationaryYellowFlag:
                case DriverNotificationType.FlashingYellowFlag:
                    return "Yellow";
                case DriverNotificationType.UnderInvestigation:
                    return "Under investigation";
                case DriverNotificationType.DriveThrough:
                    return "Drive through";
                case DriverNotificationType.EnginesOff:
                    return "Engines off";
                case DriverNotificationType.StartEngines:
                    return "Start engines";
                case DriverNotificationType.StayInFormation:
                    return "Stay in formation";
                case DriverNotificationType.PoleDriverSlowDown:
                    return "Pole driver slow";
                case DriverNotificationType.SlowDown:
                    return "Slow down";
                case DriverNotificationType.CikMoveOver:
                    return "CIK move over";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// For an assembly named ObriNo.UI and image "Visor.png" the result is
        /// "/ObriNo.UI;component/Images/Notification/Visor.png".
        /// </summary>
        private string GetImageUri(string imageName)
        {
            // This is a WPF pack-style component path into this assembly's Images/Notification
            // folder.
            return $"/{GetType().Assembly.GetName().Name};component/Images/Notification/{imageName}";
        }
    }
}
