/*
 * Turns timing service notifications into bindable flags, texts, button availability and position
 * rows, and sends operator commands back to the timing service client by session or event id.
 * OnInitialize subscribes to the client's streams and moves most of them onto the dispatcher
 * scheduler. SetButtonStates works out which commands are available from the current session, the
 * last timing state and the race clock. When the chequered options appear, FindNextSession looks
 * up the next race and chooses the end-of-session panels. Result and race-time updates share the
 * position rows under one lock, and shortcuts are registered on activation after a resync with the
 * server.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.CommonViews;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.Extensions;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using MahApps.Metro.Controls.Dialogs;

namespace ObriNo.UI.Modules.TimingControl
{
    public class TimingControlViewModel : ScreenEx, ITimingControlViewModel, IDataErrorInfo
    {
        #region fields

        /// <summary>
        /// OnActivate appends the seven keyboard shortcut registrations here, one per handled
        /// function key.
        /// </summary>
        private readonly List<IDisposable> _keyHandlers = new List<IDisposable>();
        private readonly IDialog _dialog;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        /// <summary>
        /// Flyouts announced to the messenger through RegisterFlyout on every activation. The
        /// constructor fills it with the print options flyout alone.
        /// </summary>
        private readonly List<IFlyoutBaseViewModel> _flyoutViewModels;
        private readonly IKeyHandler _keyHandler;
        private readonly ILogger _logger;
        private readonly IMessenger _messenger;
        private readonly IPrintOptionsFlyoutViewModel _printOptionsFlyout;
        private readonly ISystemSettings _systemSettings;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly ITimingSettings _timingSettings;
        /// <summary>
        /// Backing fields for the command availability properties. The ones behind private setters
        /// are written only by SetButtonStates. _canEditRedFlagSessionTime instead follows the
        /// session timer paused and resumed notifications.
        /// </summary>
        private bool _canAddManualPassing;
        private bool _canChequredFlag;
        private bool _canEditRedFlagSessionTime;
        private bool _canFalseStart;
        private bool _canRedFlag;
        private bool _canStartSession;
        private bool _canYellowFlag;
        /// <summary>
        /// True between a SessionTimerPaused and a SessionTimerResumed notification, and reset to
        /// false when a red flag is raised. StopStartClock reads it to choose between resume and
        /// pause, and StopStartClockText reads it for the button label.
        /// </summary>
        private bool _clockStopped;
        private int _currentLapNumber;
        private TimeStamp _currentRaceTime;
        private SessionInfo _currentSession;
        private SessionState _currentSessionState;
        /// <summary>
        /// The RequiresStartStop flag of the last finish loop reported. It is tracked only when
        /// this client may control timing. It is read when a new NotStarted session arrives, to
        /// decide whether to offer the decoder restart prompt.
        /// </summary>
        private bool _decoderRequiresStop;
        /// <summary>
        /// Raw session duration text from the server. It is replaced when a different session is
        /// loaded or SessionDurationChanged arrives. SessionDuration and
        /// SwapRemainingDurationDirection parse it.
        /// </summary>
        private string _duration;
        private bool _enableSessionDuration;
        private bool _enableSwapRemainingDurationDirection;
        private bool _fullRestart;
        private bool _isExpanded;
        /// <summary>
        /// Raw text typed in the change-duration panel. The IDataErrorInfo indexer and
        /// SaveSessionDuration parse this field rather than the normalised NewDuration getter.
        /// </summary>
        private string _newDuration;
        private string _nextSessionCountdown;
        /// <summary>
        /// Grid-change subscription for a next session that had no competitors when it was found.
        /// SetNextSession creates it and ClearNextSession disposes it.
        /// </summary>
        private IDisposable _nextSessionGridChangedSubscription;
        private Action _notificationConfirmAction;
        private string _notificationMessage;
        private string _redFlagSessionTime;
        private string _remainingDuration;
        private DurationDirectionInfo _remainingDurationDirection;
        private bool _rollback;
        private uint _rollbackToLap;
        private string _runningTime;
        private bool _showRaceTime;
        private bool _showAllCompetitorsFinished;
        private bool _showButtonOptionsPanel;
        private bool _showChangeSessionDurationPanel;
        private bool _showChequeredFlagOptions;
        private bool _showCurrentRaceTimeString;
        private bool _showEndTimingForEvent;
        private bool _showFalseStart;
        private bool _showFlagsPanel;
        private bool _showGreenFlagOptions;
        private bool _showNoMoreSessionsMessage;
        private bool _showNotificationOverlay;
        private bool _showPauseTiming;
        private bool _showRedFlagOptions;
        private bool _showRestartSession;
        private bool _showStartNextArriveAndDriveSessionPanel;
        private bool _showTimeNextSession;
        private bool _showYellowFlag;
        private bool _showYellowFlagOptions;
        /// <summary>
        /// Last timing state from TimingStateChanged. SetButtonStates and the false-start check in
        /// OnSessionTimeChanged read it, so it has to be stored before those run.
        /// </summary>
        private TimingState _timingState;
        /// <summary>
        /// One debounce timer per key, created on first use by Delay and reused by later calls with
        /// the same key.
        /// </summary>
        private readonly Dictionary<string, System.Timers.Timer> _timers = new Dictionary<string, System.Timers.Timer>();
        private bool _highlightRemainingDuration;
        private bool _showEventComplete;
        private bool _showRestartDecoder;
        private bool _showStartClock2;
        private bool _showResetClock;
        private bool _showStartClock3;
        private bool _showRedFlag;
        /// <summary>
        /// Guards Positions while OnResultChanged adds, removes or refills rows and while
        /// OnSessionTimeChanged recalculates the arrive-and-drive remaining times.
        /// </summary>
        private readonly object _positionsLock = new object();
        private string _leaderNextDueTime;
        private bool _showNextDueTime;
        private bool _showEditTimingSettingsPanel;
        /// <summary>
        /// Values shown in the timing-settings editor. OnSessionTimingConfigurationChanged and the
        /// session setter fill them, and UpdateTimingSettings sends them to the server.
        /// </summary>
        private SelectionItem<ClockStartMode> _selectedClockStartMode;
        private SelectionItem<TrackInfo> _selectedTrack;
        private double? _minLaptimeTimingSetting;
        private int _startLapTimingSetting;
        #endregion

        /// <summary>
        /// Stores the services, attaches the two flag child view models and builds the clock-start
        /// choices. The track list starts empty and is loaded later by OnInitialize.
        /// </summary>
        public TimingControlViewModel(
            ITimingServiceClient timingServiceClient,
            IDispatcherScheduler dispatcherScheduler,
            ITimingSettings timingSettings,
            ILogger logger,
            EFlagControlViewModel eFlagControlViewModel,
            SafetyFlagsStatusViewModel safetyFlagsViewModel,
            IDialog dialog,
            IKeyHandler keyHandler,
            ISystemSettings systemSettings,
            IPrintOptionsFlyoutViewModel printOptionsFlyout,
            IMessenger messenger)
        {
            _timingServiceClient = timingServiceClient;
            _dispatcherScheduler = dispatcherScheduler;
            _timingSettings = timingSettings;
            _logger = logger;
            _dialog = dialog;
            _keyHandler = keyHandler;
            _systemSettings = systemSettings;
            _printOptionsFlyout = printOptionsFlyout;
            _messenger = messenger;
            this.EFlagControl = eFlagControlViewModel;
            // ConductWith ties the child's activation, deactivation and closing to this screen, so
            // the flag controls follow the timing panel's lifecycle without a separate conductor.
            this.EFlagControl.ConductWith(this);
            this.SafetyFlagsControl = safetyFlagsViewModel;
            this.SafetyFlagsControl.ConductWith(this);
            _flyoutViewModels = new List<IFlyoutBaseViewModel>
            {
                _printOptionsFlyout
            };
            // Each tuple is (mode, display name, short code). Id holds the enum's integer value,
            // and OnSessionTimingConfigurationChanged later matches a choice by its Item.
            this.ClockStartModes = new BindableCollection<SelectionItem<ClockStartMode>>(new[]
            {
                (ClockStartMode.FirstPassingReceived, "First passing received", "First passing"),
                (ClockStartMode.GreenFlag, "Green flag clicked", "Green flag"),
                (ClockStartMode.StartRaceClockClicked, "Start race clock clicked", "Manual")
            }.Select(x => new SelectionItem<ClockStartMode>
            {
                Id = (int) x.Item1,
                Code = x.Item3,
                Item = x.Item1,
                Name = x.Item2
            }));
            this.Tracks = new BindableCollection<SelectionItem<TrackInfo>>();
            this.Positions = new BindableCollection<PositionViewModel>();
            // Runs before any session exists. Every Can flag therefore comes out false, and the
            // Show flags depend only on the button style. Standard style shows false start, red
            // and yellow, while Corporate shows restart session.
            this.SetButtonStates();
        }

        #region properties

        public EFlagControlViewModel EFlagControl { get; }

        public SafetyFlagsStatusViewModel SafetyFlagsControl { get; }

        /// <summary>
        /// Read from the settings on every access rather than cached, so each availability check
        /// sees the current style.
        /// </summary>
        public TimingButtonsStyleInfo TimingButtonStyle => this._timingSettings.TimingButtonsStyle;

        public bool ShowFlagsPanel
        {
            get => _showFlagsPanel;
            set => Set(ref _showFlagsPanel, value);
        }

        public bool ShowButtonOptionsPanel
        {
            get => _showButtonOptionsPanel;
            set => Set(ref _showButtonOptionsPanel, value);
        }

        public bool ShowAllCompetitorsFinished
        {
            get => _showAllCompetitorsFinished;
            set => Set(ref _showAllCompetitorsFinished, value);
        }

        public bool ShowFalseStart
        {
            get => _showFalseStart;
            set => Set(ref _showFalseStart, value);
        }

        public bool ShowRestartSession
        {
            get => _showRestartSession;
            set => Set(ref _showRestartSession, value);
        }

        public bool ShowYellowFlag
        {
            get => _showYellowFlag;
            set => Set(ref _showYellowFlag, value);
        }

        public bool ShowRedFlag
        {
            get => _showRedFlag;
            set => Set(ref _showRedFlag, value);
        }

        public bool EnableSessionDuration
        {
            get => _enableSessionDuration;
            set => Set(ref _enableSessionDuration, value);
        }

        public bool EnableSwapRemainingDurationDirection
        {
            get => _enableSwapRemainingDurationDirection;
            set => Set(ref _enableSwapRemainingDurationDirection, value);
        }

        public bool ShowNotificationOverlay
        {
            get => _showNotificationOverlay;
            set => Set(ref _showNotificationOverlay, value);
        }

        public string NotificationMessage
        {
            get => _notificationMessage;
            set => Set(ref _notificationMessage, value);
        }

        public bool ShowNextDueTime
        {
            get => _showNextDueTime;
            set => Set(ref _showNextDueTime, value);
        }

        public string LeaderNextDueTime
        {
            get => _leaderNextDueTime;
            set => Set(ref _leaderNextDueTime, value);
        }

        public ClockStartMode TimingStartMode { get; set; }
        /// <summary>
        /// Computed with no backing field. The session setter and the ShowEditTimingSettingsPanel
        /// setter raise its change, so the summary appears only for a loaded owner-driver session
        /// and hides while the editor is open.
        /// </summary>
        public bool ShowTimingSettingsPanel => this.SessionLoaded && this.CurrentSession != null && this.CurrentSession.IsOwnerDriver && !this.ShowEditTimingSettingsPanel;

        public bool ShowEditTimingSettingsPanel
        {
            get => this._showEditTimingSettingsPanel;
            set
            {
                Set(ref this._showEditTimingSettingsPanel, value);
                // The read-only ShowTimingSettingsPanel depends on this flag, so its change is
                // raised here too. Otherwise the summary and the editor could show together.
                this.NotifyOfPropertyChange("ShowTimingSettingsPanel");
            }
        }

        public double? MinLaptimeTimingSetting
        {
            get => this._minLaptimeTimingSetting;
            set
            {
                Set(ref this._minLaptimeTimingSetting, value);
                // FormattedMinLaptimeTimingSetting is derived from this value and has no setter,
                // so it has to be announced by hand.
                this.NotifyOfPropertyChange("FormattedMinLaptimeTimingSetting");
            }
        }

        public string FormattedMinLaptimeTimingSetting => this.FormatMinLaptime(this.MinLaptimeTimingSetting);
        public int StartLapTimingSetting
        {
            get => this._startLapTimingSetting;
            set => Set(ref this._startLapTimingSetting, value);
        }

        public IObservableCollection<SelectionItem<ClockStartMode>> ClockStartModes { get; }

        public SelectionItem<ClockStartMode> SelectedClockStartMode
        {
            get => this._selectedClockStartMode;
            set => Set(ref this._selectedClockStartMode, value);
        }

        public IObservableCollection<SelectionItem<TrackInfo>> Tracks { get; }

        public SelectionItem<TrackInfo> SelectedTrack
        {
            get => this._selectedTrack;
            set => Set(ref this._selectedTrack, value);
        }

        public SessionInfo CurrentSession
        {
            get => _currentSession;
            set
            {
                // A new session means the reference has changed and the id differs, or one side is
                // null. Re-sending the same session with updated fields is not treated as new, so
                // it keeps the duration the operator may have edited.
                var newSession = value != _currentSession &&
                                 (_currentSession == null || value == null || _currentSession.SessionId != value.SessionId);
                Set(ref _currentSession, value);
                
                // Formation options are offered only when a different session arrives already in
                // formation and contains owner-driver classes.
                if (newSession && value != null && value.Status == SessionState.NotStarted)
                {
                    if (value.Groups.Any(g => g.RaceClass.IsOwnerDriver))
                    {
                        if (this._decoderRequiresStop)
                        {
                            // The decoder restart prompt is offered only when the last finish loop
                            // reported that it needs a start/stop cycle.
                            this.ShowRestartDecoder = true;
                        }

                        // With a manual clock start in Standard style, the formation start-clock
                        // button is shown for the new session.
                        if (this._timingSettings.ClockStartMode == ClockStartMode.StartRaceClockClicked && this.TimingButtonStyle == TimingButtonsStyleInfo.Standard)
                        {
                            this.ShowStartClock2 = true;
                        }
                    }
                }

                // A null session is treated as NotStarted so that the pause and end-timing
                // availability read as idle.
                this.CurrentSessionState = value?.Status ?? SessionState.NotStarted;
                this.NotifyOfPropertyChange("SessionLoaded");
                this.NotifyOfPropertyChange("ShowTimingSettingsPanel");
                if (newSession && value != null)
                {
                    // Writes the field directly and raises SessionDuration by hand, because that
                    // property is derived from _duration and has no setter of its own.
                    _duration = value.Duration;
                    this.NotifyOfPropertyChange("SessionDuration");
                }

                // The next-due column applies only to owner-driver races. A null session hides it.
                this.ShowNextDueTime = value is {IsOwnerDriver: true, IsRace: true};
                if (value != null)
                {
                    // Runs on every assignment, including re-sends of the same session, so the
                    // settings summary always reflects the latest server copy.
                    this.StartLapTimingSetting = value.FirstTimedLapNumber;
                    this.MinLaptimeTimingSetting = value.MinLaptime?.DoubleValue;
                }

                // Runs last so that button availability sees the new session and its state.
                SetButtonStates();
            }
        }
        
        /// <summary>
        /// String interpolation of a double uses the current culture, so the decimal separator in
        /// the result follows the machine's regional settings.
        /// </summary>
        private string FormatMinLaptime(double? minLaptime)
        {
            if (minLaptime == null)
            {
                return "";
            }
            if (minLaptime < 60.0)
            {
                return $"{minLaptime}s";
            }

            // Splits seconds into whole minutes and a remainder. For example 95.5 gives "1m35.5s"
            // and 45 gives "45s". Null gives an empty string.
            var minutes = Math.Floor(minLaptime.Value / 60.0);
            var seconds = minLaptime.Value - (minutes * 60.0);
            
            return $"{minutes}m{seconds}s";
        }

        /// <summary>
        /// Private and without Set, so both notifications are raised on every assignment, even when
        /// the state is unchanged. CanEndTimingForEvent and CanPauseTiming read the backing field
        /// directly.
        /// </summary>
        private SessionState CurrentSessionState
        {
            get => _currentSessionState;
            set
            {
                _currentSessionState = value;
                this.NotifyOfPropertyChange("CanEndTimingForEvent");
                this.NotifyOfPropertyChange("CanPauseTiming");
            }
        }

        public bool SessionLoaded => CurrentSession != null;

        public bool ShowChangeSessionDurationPanel
        {
            get => _showChangeSessionDurationPanel;
            set => Set(ref _showChangeSessionDurationPanel, value);
        }

        public string NewDuration
        {
            // Shows the normalised edit form when the text parses, otherwise the raw text, so an
            // invalid entry stays visible for validation.
            get => ObriNo.Core.Model.SessionDuration.TryParse(_newDuration, out var duration) ? duration.EditValue : _newDuration;
            set => Set(ref _newDuration, value);
        }

        /// <summary>
        /// Same rule as NewDuration, applied to the server's duration. For example, text that
        /// parses is shown in its edit form, and text that fails to parse is shown as received.
        /// </summary>
        public string SessionDuration =>
            ObriNo.Core.Model.SessionDuration.TryParse(_duration, out var duration) ? duration.EditValue : _duration;

        public string RemainingDuration
        {
            get => _remainingDuration;
            set => Set(ref _remainingDuration, value);
        }

        public bool HighlightRemainingDuration
        {
            get => _highlightRemainingDuration;
            set => Set(ref _highlightRemainingDuration, value);
        }

        public DurationDirectionInfo RemainingDurationDirection
        {
            get => _remainingDurationDirection;
            set => Set(ref _remainingDurationDirection, value);
        }

        public int CurrentLapNumber
        {
            get => _currentLapNumber;
            set => Set(ref _currentLapNumber, value);
        }

        public TimeStamp CurrentRaceTime
        {
            get => _currentRaceTime;
            set
            {
                // If green flag is starting remove green flag options from the panel
                var oldValue = _currentRaceTime;
                Set(ref _currentRaceTime, value);
                if (ShowGreenFlagOptions && value > TimeStamp.Zero)
                {
                    ShowGreenFlagOptions = false;
                }

                // Buttons that depend on a running clock, such as yellow flag, are recomputed only
                // on the transition from zero to running. Later ticks skip this work.
                if (oldValue == TimeStamp.Zero && value > TimeStamp.Zero)
                {
                    this.SetButtonStates();
                }

                NotifyOfPropertyChange(nameof(CurrentRaceTimeString));
            }
        }

        /// <summary>
        /// Raised from the CurrentRaceTime setter on every tick, because this string has no setter
        /// of its own.
        /// </summary>
        public string CurrentRaceTimeString => CurrentRaceTime.ToShortString();

        public string RunningTime
        {
            get => _runningTime;
            set => Set(ref _runningTime, value);
        }

        public bool ShowRaceTime
        {
            get => _showRaceTime;
            set => Set(ref _showRaceTime, value);
        }

        public bool ShowCurrentRaceTimeString
        {
            get => this._showCurrentRaceTimeString;
            set => Set(ref this._showCurrentRaceTimeString, value);
        }

        /// <summary>
        /// Sends the opposite of the current flag. ShowRaceTime itself changes only when a
        /// RemainingDurationChanged notification reports the new visibility back.
        /// </summary>
        public async Task ToggleRaceTimeVisibility()
        {
            await _timingServiceClient.SetRaceTimeVisibility(!ShowRaceTime);
        }

        public IObservableCollection<PositionViewModel> Positions { get; }

        public bool CanStartSession
        {
            get => _canStartSession;
            private set => Set(ref _canStartSession, value);
        }

        public bool CanFalseStart
        {
            get => this._canFalseStart;
            private set
            {
                this.Set(ref this._canFalseStart, value);
                // CanRestartSession mirrors CanFalseStart, so its change is raised here to keep
                // the restart button in step with the false-start button.
                this.NotifyOfPropertyChange("CanRestartSession");
            }
        }

        public bool CanRestartSession => this.CanFalseStart;

        public bool CanYellowFlag
        {
            get => _canYellowFlag;
            private set => Set(ref _canYellowFlag, value);
        }

        public bool CanRedFlag
        {
            get => _canRedFlag;
            private set => Set(ref _canRedFlag, value);
        }

        public bool CanChequredFlag
        {
            get => _canChequredFlag;
            private set => Set(ref _canChequredFlag, value);
        }

        public bool CanAddManualPassing
        {
            get => _canAddManualPassing;
            private set => Set(ref _canAddManualPassing, value);
        }

        public bool ShowFormationOptions => ShowRestartDecoder || ShowStartClock2;
        /// <summary>
        /// Height follows ShowRestartDecoder: 136 with the decoder restart prompt and 68 without
        /// it.
        /// </summary>
        public int FormationOptionsHeight => this.ShowRestartDecoder ? 136 : 68;

        public bool ShowRestartDecoder
        {
            get => this._showRestartDecoder;
            set
            {
                this.Set(ref this._showRestartDecoder, value);
                this.NotifyOfPropertyChange("ShowFormationOptions");
            }
        }

        public bool ShowStartClock2
        {
            get =>  this._showStartClock2;
            set
            {
                this.Set(ref this._showStartClock2, value);
                this.NotifyOfPropertyChange("ShowFormationOptions");
                // ShowClockStartModeSetting and ShowTrackSetting are computed from this flag and
                // ShowStartClock3, so both are announced along with ShowFormationOptions.
                this.NotifyOfPropertyChange("ShowClockStartModeSetting");
                this.NotifyOfPropertyChange("ShowTrackSetting");
            }
        }
        
        /// <summary>
        /// Used in Traditional Mode
        /// </summary>
        public bool ShowGreenFlagOptions
        {
            get => _showGreenFlagOptions;
            set => Set(ref _showGreenFlagOptions, value);
        }

        /// <summary>
        /// Used in Arrive And Drive Mode
        /// </summary>
        public bool ShowChequeredFlagOptions
        {
            get => _showChequeredFlagOptions;
            set
            {
                // Set returns true only on a real change, so the next-session lookup runs once
                // each time the options appear, not on repeated true assignments.
                if (Set(ref _showChequeredFlagOptions, value) && value)
                {
                    FindNextSession();
                }
            }
        }

        /// <summary>
        /// The clock-start mode and track settings are visible whenever either start-clock button
        /// is visible.
        /// </summary>
        public bool ShowClockStartModeSetting => this.ShowStartClock2 || this.ShowStartClock3;
        public bool ShowTrackSetting => this.ShowStartClock2 || this.ShowStartClock3;

        /// <summary>
        /// The private auto-property raises no change notification. SetNextSession and
        /// ClearNextSession therefore announce NextSession and the properties derived from it by
        /// hand.
        /// </summary>
        public NextSessionInfo NextSession { get; private set; }

        /// <summary>
        /// With no next session the text is just "Time: " followed by nothing.
        /// </summary>
        public string TimeNextSessionText => "Time: " + (NextSession == null ? "" : NextSession.SessionName);

        public bool ShowTimeNextSession
        {
            get => _showTimeNextSession;
            set => Set(ref _showTimeNextSession, value);
        }

        /// <summary>
        /// Needs a known next session with a grid. HasGrid can flip later through the grid-change
        /// subscription made in SetNextSession.
        /// </summary>
        public bool CanTimeNextSession => NextSession != null && NextSession.HasGrid;

        public bool ShowNoMoreSessionsMessage
        {
            get => _showNoMoreSessionsMessage;
            set => Set(ref _showNoMoreSessionsMessage, value);
        }

        public bool ShowEventComplete
        {
            get => _showEventComplete;
            set => Set(ref _showEventComplete, value);
        }

        // handy when changing the language later only needs to change in 1 place
        public string EndTimingForEventText => "End timing for this event";

        /// <summary>
        /// Arrive-and-drive sessions can end the event in any state, while other sessions need
        /// InProgress or RedFlag. For example, a NotStarted race gives false, and a NotStarted
        /// arrive-and-drive session gives true.
        /// </summary>
        public bool CanEndTimingForEvent => CurrentSession != null &&
                                    (CurrentSession.IsArriveAndDrive ||
                                     _currentSessionState == SessionState.InProgress ||
                                     _currentSessionState == SessionState.RedFlag);

        public bool ShowEndTimingForEvent
        {
            get => _showEndTimingForEvent;
            set
            {
                Set(ref _showEndTimingForEvent, value);
                NotifyOfPropertyChange(nameof(EndTimingForEventText));
            }
        }

        public bool ShowPauseTiming
        {
            get => _showPauseTiming;
            set => Set(ref _showPauseTiming, value);
        }

        /// <summary>
        /// Never true for arrive-and-drive sessions. Other sessions need InProgress or RedFlag,
        /// which is the same state rule CanEndTimingForEvent uses.
        /// </summary>
        public bool CanPauseTiming => CurrentSession != null &&
                                      !CurrentSession.IsArriveAndDrive &&
                                      (_currentSessionState == SessionState.InProgress ||
                                       _currentSessionState == SessionState.RedFlag);

        public bool ShowStartNextArriveAndDriveSessionPanel
        {
            get => _showStartNextArriveAndDriveSessionPanel;
            set => Set(ref _showStartNextArriveAndDriveSessionPanel, value);
        }

        public string NextSessionCountdown
        {
            get => _nextSessionCountdown;
            set => Set(ref _nextSessionCountdown, value);
        }

        /// <summary>
        /// The false-start options area is visible when either its reset-clock or its start-clock
        /// button is.
        /// </summary>
        public bool ShowFalseStartOptions => ShowResetClock || ShowStartClock3;

        public bool ShowResetClock
        {
            get => this._showResetClock;
            set
            {
                this.Set(ref this._showResetClock, value);
                this.NotifyOfPropertyChange("ShowFalseStartOptions");
            }
        }

        public bool ShowStartClock3
        {
            get => this._showStartClock3;
            set
            {
                this.Set(ref this._showStartClock3, value);
                this.NotifyOfPropertyChange("ShowFalseStartOptions");
                this.NotifyOfPropertyChange("ShowClockStartModeSetting");
                this.NotifyOfPropertyChange("ShowTrackSetting");
            }
        }

        public bool ShowYellowFlagOptions
        {
            get => _showYellowFlagOptions;
            set => Set(ref _showYellowFlagOptions, value);
        }

        public bool ShowRedFlagOptions
        {
            get => _showRedFlagOptions;
            set => Set(ref _showRedFlagOptions, value);
        }

        /// <summary>
        /// _clockStopped has no property of its own, so every place that changes it also raises
        /// this text.
        /// </summary>
        public string StopStartClockText => _clockStopped ? "Keep race timer running" : "Pause race timer";

        /// <summary>
        /// Unsigned, and cast to int for the rollback request. RedFlag resets it to one lap below
        /// the current lap.
        /// </summary>
        public uint RollbackToLap
        {
            get => _rollbackToLap;
            set => Set(ref _rollbackToLap, value);
        }

        /// <summary>
        /// Rollback and FullRestart exclude each other. Setting either one to true clears the
        /// other.
        /// </summary>
        public bool Rollback
        {
            get => _rollback;
            set
            {
                Set(ref _rollback, value);
                // CanApplyRollback simply mirrors Rollback, so it is raised on every set.
                NotifyOfPropertyChange("CanApplyRollback");

                if (value)
                {
                    // Only a true value clears the other option. Setting FullRestart to false does
                    // not set Rollback again, so the mutual clearing stops after one step.
                    FullRestart = false;
                }
            }
        }

        public bool CanApplyRollback => Rollback;

        public bool FullRestart
        {
            get => _fullRestart;
            set
            {
                Set(ref _fullRestart, value);
                NotifyOfPropertyChange("CanApplyFullRestart");

                if (value)
                {
                    Rollback = false;
                }
            }
        }

        public bool CanApplyFullRestart => FullRestart;

        public string RedFlagSessionTime
        {
            get => _redFlagSessionTime;
            set
            {
                Set(ref _redFlagSessionTime, value);
                // CanApplyRedFlagTime parses this text each time it is read, so it has to be
                // re-announced whenever the text changes.
                NotifyOfPropertyChange("CanApplyRedFlagTime");
            }
        }

        /// <summary>
        /// Track red flag timer elapsed state so we can edit the elapsed time while race is redflagged
        /// </summary>
        public bool CanEditRedFlagSessionTime
        {
            get => _canEditRedFlagSessionTime;
            set => Set(ref _canEditRedFlagSessionTime, value);
        }

        /// <summary>
        /// Red flag time can be applied only when the text parses as h:m:s, m:s or s.
        /// </summary>
        public bool CanApplyRedFlagTime => ParseSessionTime(RedFlagSessionTime).HasValue;

        public bool IsExpanded
        {
            get => _isExpanded;
            set => Set(ref _isExpanded, value);
        }

        #endregion

        /// <summary>
        /// The IDataErrorInfo per-column check. Only NewDuration is validated, and only while its
        /// panel is open, so leftover invalid text does not flag an error once the panel is closed.
        /// Null means the value is valid.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                // validating the SessionDuration field
                if (columnName == nameof(NewDuration) &&
                    this.ShowChangeSessionDurationPanel &&
                    !ObriNo.Core.Model.SessionDuration.TryParse(this._newDuration, out _))
                {
                    return "Duration is not valid" + Environment.NewLine + "E.g. 10m, 1h30m, 6l (6 laps) or 12m+ (12 minutes plus 1 lap)";
                }

                return null; // validation seems to be ok
            }
        }

        /// <summary>
        /// Get-only and never assigned, so it stays null and only the per-column indexer reports
        /// errors.
        /// </summary>
        public string Error { get; }
        
        #region overrides

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // A null notification and a notification without a session both clear the screen's
            // session through the CurrentSession setter.
            _timingServiceClient.SessionChanged.ObserveOn(_dispatcherScheduler)
                .Subscribe(x => { this.CurrentSession = x?.Session; });

            _timingServiceClient.SessionTimeChanged.ObserveOn(_dispatcherScheduler)
                .Subscribe(x => { this.OnSessionTimeChanged(x.Time, x.RunningTime); });

            _timingServiceClient.RemainingDurationChanged.ObserveOn(_dispatcherScheduler)
                .Subscribe(x => { this.OnRemainingDurationChanged(x); });

            // Null timing-state notifications are dropped before dispatch, so OnTimingStateChanged
            // always receives a value.
            _timingServiceClient.TimingStateChanged.Where(x => x != null).ObserveOn(_dispatcherScheduler)
                .Subscribe(x => { this.OnTimingStateChanged(x.TimingState, x.UnderYellow); });

            // Drops state changes for any session other than the one on screen. The filter runs
            // before dispatch, so it reads the current session from the notification thread.
            _timingServiceClient.SessionStateChanged
                .Where(s => this._currentSession != null && s.SessionId == this._currentSession.SessionId)
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(m =>
                {
                    OnSessionStateChanged(m.SessionId, m.NewStatus);
                });

            // Position rows are rebuilt from each result notification. OnResultChanged ignores
            // results while no session is loaded.
            _timingServiceClient.SessionResultChanged.ObserveOn(_dispatcherScheduler)
                .Subscribe(x => { OnResultChanged(x.Result); });

            _timingServiceClient.SessionDurationChanged.ObserveOn(_dispatcherScheduler)
                .Subscribe(x => { OnSessionDurationChanged(x.Duration); });

            // Only the settings summary is refreshed. The editor panel's visibility is left as it
            // is.
            _timingServiceClient.SessionTimingConfigurationChanged.ObserveOn(_dispatcherScheduler)
                .Subscribe(x => { OnSessionTimingConfigurationChanged(x.Config); });

            _timingServiceClient.MayHaveMissedLaps.ObserveOn(_dispatcherScheduler)
                .Subscribe(x => OnMayHaveMissedLaps());

            _timingServiceClient.SessionTimerPaused.ObserveOn(_dispatcherScheduler)
                .Subscribe(m =>
                {
                    OnSessionTimerPaused(m.ElapsedTime);
                });

            _timingServiceClient.SessionTimerResumed.ObserveOn(_dispatcherScheduler)
                .Subscribe(m =>
                {
                    OnSessionTimerResumed();
                });

            // && binds tighter than ||, so every start passing gets through whatever its session,
            // while finish passings must belong to the current session.
            _timingServiceClient.PassingAdded.ObserveOn(_dispatcherScheduler)
                .Where(x => x.Passing.IsStart || x.Passing.IsFinish && x.Passing.SessionId == CurrentSession?.SessionId)
                .Subscribe(x =>
                {
                    // In this chain ObserveOn comes before Where, so the filter reads
                    // CurrentSession on the dispatcher, unlike the session-state filter above.
                    this.OnPassingAdded(x.Passing);
                });

            // No ObserveOn here: the beep runs on the notification thread and touches no bound
            // properties.
            _timingServiceClient.FirstContactReceived.Where(x => x.FirstContact.IsStart || x.FirstContact.IsFinish).Subscribe(
                x =>
                {
                    PlayBeep();
                });

            // ObserveOn also comes first here, so the session check and
            // OnNextSessionCountdownChanged run in the same dispatcher pass and the session cannot
            // turn null between them.
            _timingServiceClient.NextSessionCountdownChanged.ObserveOn(_dispatcherScheduler).Where(x =>
                this._currentSession != null && x.CurrentSessionId == this._currentSession.SessionId).Subscribe(x =>
            {
                this.OnNextSessionCountdownChanged(x.RemainingSeconds);
            });

            // Any track added or updated reloads the whole list instead of patching a single
            // entry.
            _timingServiceClient.TrackAdded.ObserveOn(_dispatcherScheduler).Subscribe(_ =>
            {
                this.LoadTracks();
            });

            _timingServiceClient.TrackUpdated.ObserveOn(_dispatcherScheduler).Subscribe(_ =>
            {
                this.LoadTracks();
            });

            // Decoder start/stop tracking and all timing controls are only enabled when this
            // client may control timing: either it is local, or remote full control is turned on.
            if (this._timingServiceClient.IsLocal || this._systemSettings.FullTimingControlWhenRemote)
            {
                // This stream has no ObserveOn, so _decoderRequiresStop is written on the
                // notification thread. Only finish loops that carry a loop object update it.
                _timingServiceClient.LoopStateChanged.Where(l => l.Loop != null && l.Loop.IsFinish)
                    .Subscribe(l =>
                    {
                        this._decoderRequiresStop = l.Loop.RequiresStartStop;
                    });
            }
            // The four flags use the same local-or-remote-full-control test as the decoder
            // tracking above, so read-only remote clients see neither the controls nor the editing
            // options.
            this.ShowFlagsPanel = this._timingServiceClient.IsLocal || this._systemSettings.FullTimingControlWhenRemote;
            this.ShowButtonOptionsPanel = this._timingServiceClient.IsLocal || this._systemSettings.FullTimingControlWhenRemote;
            this.EnableSessionDuration = this._timingServiceClient.IsLocal || this._systemSettings.FullTimingControlWhenRemote;
            this.EnableSwapRemainingDurationDirection = this._timingServiceClient.IsLocal || this._systemSettings.FullTimingControlWhenRemote;
            // First track load. Later reloads come only from the TrackAdded and TrackUpdated
            // subscriptions.
            this.LoadTracks();
        }

        /// <summary>
        /// Replaces the track list only when the request succeeds. A failed or throwing request
        /// leaves the previous entries in place, because exceptions are caught here inside the
        /// async void method.
        /// </summary>
        private async void LoadTracks()
        {
            try
            {
                var r = await this._timingServiceClient.GetTracks(false);
                if (r.Success)
                {
                    this.Tracks.Clear();
                    this.Tracks.AddRange(r.Tracks.Select(t => new SelectionItem<TrackInfo>
                    {
                        Id = t.TrackId, Code = t.Code, Item = t, Name = t.Name
                    }));
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// The remaining duration is highlighted on the last lap and after the session has
        /// finished. The server also decides whether race time is shown.
        /// </summary>
        private void OnRemainingDurationChanged(RemainingDurationChanged duration)
        {
            this.RemainingDuration = duration.Duration;
            this.HighlightRemainingDuration = duration.IsLastLap || duration.HasFinished;
            this.ShowRaceTime = duration.ShowRaceTime;
        }

        /// <summary>
        /// The subscription filter has just checked on the dispatcher that _currentSession is not
        /// null, so it is dereferenced here without a check.
        /// </summary>
        private void OnNextSessionCountdownChanged(long remainingSeconds)
        {
            // The countdown is shown only for separate arrive-and-drive runs. Otherwise
            // FindNextSession sets fixed text instead.
            if (this._currentSession.SeparateArriveAndDriveSessions)
            {
                this.NextSessionCountdown = $"Next run will load in {remainingSeconds}s";    
            }
        }

        /// <summary>
        /// The subscription already limits notifications to the current session, so only the state
        /// is stored. The CurrentSessionState setter then re-announces pause and end-timing
        /// availability.
        /// </summary>
        private void OnSessionStateChanged(int sessionId, SessionState newState)
        {
            this.CurrentSessionState = newState;
        }

        private void OnPassingAdded(PassingInfo passing)
        {
            // Beeps only for live passings that match no competitor and were not entered manually
            // or replayed.
            if (passing.RaceCompetitorId <= 0 &&
                passing.Source != PassingSource.Manual &&
                passing.Source != PassingSource.Simulator &&
                passing.IsLive)
            {
                PlayUnmatchedTxBeep();
            }
            
            // Any start or finish passing means the decoder is reading, so the restart prompt is
            // no longer needed.
            this.ShowRestartDecoder = false; // formation stuff
        }

        /// <summary>
        /// Called straight from the FirstContactReceived notification thread. Console.Beep is
        /// synchronous and blocks the calling thread for the 120 ms tone, while PlayUnmatchedTxBeep
        /// runs on the dispatcher because OnPassingAdded is dispatched.
        /// </summary>
        private void PlayBeep()
        {
            try
            {
                if (!_timingSettings.PlayBeep) return;
                // The two tones tell passing types apart: 2000 Hz marks a first contact on the
                // start or finish line, and 600 Hz marks an unmatched transponder.
                Console.Beep(2000, 120);
            }
            catch (Exception e)
            {
                _logger.Warn($"Unable to play decoder beep", e);
            }
        }
        
        private void PlayUnmatchedTxBeep()
        {
            try
            {
                if (!_timingSettings.PlayBeep) return;
                Console.Beep(600, 120);
            }
            catch (Exception e)
            {
                _logger.Warn($"Unable to play decoder beep", e);
            }
        }

        /// <summary>
        /// Pre-fills the editable red-flag time with the elapsed time formatted as text, enables
        /// editing it and switches the button text to the keep-running wording.
        /// </summary>
        private void OnSessionTimerPaused(TimeSpan elapsedTime)
        {
            RedFlagSessionTime = elapsedTime.Format();
            CanEditRedFlagSessionTime = true;
            _clockStopped = true;
            this.NotifyOfPropertyChange("StopStartClockText");
        }

        /// <summary>
        /// Clears the red-flag time text, so CanApplyRedFlagTime becomes false, and turns the
        /// button text back to pause.
        /// </summary>
        private void OnSessionTimerResumed()
        {
            RedFlagSessionTime = "";
            CanEditRedFlagSessionTime = false;
            _clockStopped = false;
            this.NotifyOfPropertyChange("StopStartClockText");
        }

        private void OnMayHaveMissedLaps()
        {
            NotificationMessage = "You have opened an running session." +
                                  Environment.NewLine +
                                  "Would you like to check for missed laps?";
            // The confirm action is saved so that NotificationConfirm runs whatever the last
            // overlay asked for.
            _notificationConfirmAction = () =>
            {
                _timingServiceClient.GetMissedLaps();
            };
            ShowNotificationOverlay = true;
        }

        /// <summary>
        /// Runs the saved action, if one was set, and then hides the overlay. The action is not
        /// cleared, so a later confirm repeats the same request.
        /// </summary>
        public void NotificationConfirm()
        {
            _notificationConfirmAction?.Invoke();
            ShowNotificationOverlay = false;
        }

        public void NotificationCancel()
        {
            ShowNotificationOverlay = false;
        }

        private void OnSessionTimeChanged(TimeStamp raceTime, TimeStamp runningTime)
        {
            this.CurrentRaceTime = raceTime;
            this.RunningTime = runningTime.ToShortString();
            // The separate race-time string is shown only when race time and running time differ
            // by at least one whole second.
            this.ShowCurrentRaceTimeString = Math.Floor(raceTime.TotalSeconds) != Math.Floor(runningTime.TotalSeconds);

            // Race time at zero after a false start means the false start reset the clock, so in
            // Standard style the operator is offered the clock restart.
            if (raceTime == TimeStamp.Zero)
            {
                if (this._timingState == TimingState.FalseStart)
                {
                    this.ShowStartClock3 = this.TimingButtonStyle == TimingButtonsStyleInfo.Standard;
                    this.ShowResetClock = false;
                }
            }
            else
            {
                // Once race time is above zero, neither start-clock button remains visible,
                // whatever the timing state.
                this.ShowStartClock2 = false;
                this.ShowStartClock3 = false;   
            }

            // The row update below needs the session's event type, so without a session only the
            // clock fields are refreshed.
            if (this._currentSession == null)
            {
                return;
            }

            if (this._currentSession.EventType == EventType.ArriveAndDrive)
            {
                // Uses the same lock as OnResultChanged so that rows are not recalculated while
                // that method is adding or removing them.
                lock (_positionsLock)
                {
                    foreach (var positionViewModel in this.Positions)
                    {
                        // Each row recomputes its remaining time from the new race time. Only
                        // arrive-and-drive rows use it, as their Info column.
                        positionViewModel.CalculateRemainingTime(raceTime);
                    }
                }
            }
        }

        /// <summary>
        /// async void, so activation returns at the first await. The flyout registration and the
        /// shortcuts follow once the resync finishes, whether or not it failed.
        /// </summary>
        protected override async void OnActivate()
        {
            base.OnActivate();

            // Resyncs before registering keys, so state is fresh before shortcuts can act.
            await ResyncWithServer();

            // Each activation sends RegisterFlyout again for every flyout in the list.
            this._flyoutViewModels.ForEach((vm) =>
            {
                _messenger.Send(new RegisterFlyout
                {
                    FlyoutViewModel = vm
                });
            });

            // Keyboard shortcuts for timing control
            _keyHandlers.Add(_keyHandler.RegisterHandler(Key.F3, key => HandleKey(Key.F3, () => CanFalseStart, async () =>
            {
                // F3 is a false start in Traditional style and a restart session in
                // Arrive-and-drive style. Both need CanFalseStart.
                await (ShowFalseStart ? FalseStart() : RestartSession());
            })));
            // Each shortcut checks its availability when the key is pressed, not when it is
            // registered, so a disabled command is skipped but the key still counts as handled.
            _keyHandlers.Add(_keyHandler.RegisterHandler(Key.F5, key => HandleKey(Key.F5, () => CanStartSession, async () =>
            {
                await StartSession();
            })));
            // Red flag also needs ShowRedFlag, which SetButtonStates sets only in Standard style
            // for sessions that are not arrive-and-drive.
            _keyHandlers.Add(_keyHandler.RegisterHandler(Key.F8, key => HandleKey(Key.F8, () => ShowRedFlag && CanRedFlag, async () =>
            {
                await RedFlag();
            })));
            _keyHandlers.Add(_keyHandler.RegisterHandler(Key.F7, key => HandleKey(Key.F7, () => ShowYellowFlag && CanYellowFlag, async () =>
            {
                await YellowFlag();
            })));
            // F9 ends a yellow only while the yellow options are shown and CanYellowFlag holds.
            _keyHandlers.Add(_keyHandler.RegisterHandler(Key.F9, key => HandleKey(Key.F9, () => ShowYellowFlagOptions && CanYellowFlag, async () =>
            {
                await EndYellowFlag();
            })));
            _keyHandlers.Add(_keyHandler.RegisterHandler(Key.F10, key => HandleKey(Key.F10, () => CanChequredFlag, async () =>
            {
                await ChequredFlag();
            })));
            // F12 follows CanAddManualPassing, which blocks manual passings during Formation and
            // FalseStart.
            _keyHandlers.Add(_keyHandler.RegisterHandler(Key.F12, key => HandleKey(Key.F12, () => CanAddManualPassing, async () =>
            {
                await AddManualPassing();
            })));
        }

        /// <summary>
        /// The callback always receives true, whether or not the user confirmed or a session
        /// exists.
        /// </summary>
        private async Task ConfirmEndTimingForSession(Action<bool> callback)
        {
            var sessionInfo = this._currentSession;
            if (sessionInfo != null)
            {
                var question = "Do you want to end timing for this event " + sessionInfo.EventName + "?";
                var settings = new MetroDialogSettings
                {
                    AffirmativeButtonText = "Yes",
                    NegativeButtonText = "No"
                };

                // Only the affirmative answer ends timing for the whole event. Any other dialog
                // result leaves timing running.
                var res = await _dialog.ShowMessageAsync(question, "Select No if you intend to continue running this event when you restart timing, otherwise select Yes", MessageDialogStyle.AffirmativeAndNegative, settings);
                if (res == MessageDialogResult.Affirmative)
                {
                    await this.ExecuteEndTimingForEvent();
                }
            }

            callback.Invoke(true);
        }

        /// <summary>
        /// Always returns true, so the key counts as handled even when the action is not allowed.
        /// The action's task is fired and not awaited.
        /// </summary>
        private bool HandleKey(Key key, Func<bool> canExecute, Action action)
        {
            if (canExecute.Invoke())
            {
                _logger.Info($"Handling key {key}");
                // The async lambdas passed in become async void delegates, so Invoke returns at
                // their first await and their later work continues on its own.
                action.Invoke();
            }
            return true;
        }

        /// <summary>
        /// Exceptions from the resync are caught and discarded, so activation goes on to register
        /// flyouts and shortcuts with whatever state is already held.
        /// </summary>
        private async Task ResyncWithServer()
        {
            try
            {
                await _timingServiceClient.Resynchronize();
            }
            catch(Exception e)
            {
            }
        }

        private void OnResultChanged(SessionCurrentResult result)
        {
            if (_currentSession == null)
            {
                return;
            }

            // Lap count is the highest lap total of any competitor, or 0 when there is no result
            // or it is empty.
            this.CurrentLapNumber = result.ResultAvailable && result.Result.Any() ? result.Result.Max(r => r.NumberOfLaps) : 0;

            lock (_positionsLock)
            {
                // Trims surplus rows from the end first, so the remaining rows can be reused in
                // place by index and fewer UI items are recreated. The trim runs against the array
                // length even when ResultAvailable is false.
                while (this.Positions.Count > result.Result.Length)
                {
                    this.Positions.RemoveAt(this.Positions.Count - 1);
                }

                if (result.ResultAvailable)
                {
                    var index = 0;
                    // Rows follow finishing position, not the order the server sent them in.
                    foreach (var ci in result.Result.OrderBy(x => x.Position))
                    {
                        var isNew = false;
                        PositionViewModel position;
                        // Reuses the row at this index when one exists and refills every field,
                        // otherwise creates a new row that is appended only after it is filled.
                        if (index < Positions.Count)
                        {
                            position = this.Positions[index];
                        }
                        else
                        {
                            isNew = true;
                            position = new PositionViewModel {};
                        }

                        position.Position = ci.Position;
                        // Kart number wins when set, so rental-kart events show the kart rather
                        // than the competitor number.
                        position.CompetitorNumber = string.IsNullOrWhiteSpace(ci.KartNumber) ? ci.CompetitorNumber : ci.KartNumber;
                        position.CompetitorName = ci.CompetitorName;
                        position.IsOnCurrentLap = ci.OnCurrentLap;
                        position.NumberOfSectors = result.NumberOfSplits;
                        position.SectorStates = GetSectorStates(result.State, result.NumberOfSplits, ci, result.RaceTime);
                        position.OverdueThreshold = ci.OverdueThreshold;
                        position.EstimatedLaptime = ci.EstimatedLaptime;
                        // A row is overdue only if a kart is assigned and the race time has passed
                        // its overdue threshold, which is the same test GetSectorStatus uses.
                        position.IsOverdue = !ci.KartUnassigned && Calculations.IsOverdue(ci.OverdueThreshold, result.RaceTime);
                        position.Seen = ci.Seen;
                        position.TakenChequeredFlag = ci.TakenChequeredFlag;
                        // Negative ids mark transponders that have no matching competitor.
                        position.UnknownTx = ci.RaceCompetitorId < 0;
                        position.NumberOfLaps = ci.NumberOfLaps;
                        position.StartTimeOffset = ci.StartTimeOffset;
                        // A duration that does not parse leaves the row's Duration null.
                        position.Duration = ObriNo.Core.Model.SessionDuration.TryParse(ci.Duration, out var duration) ? duration : null;
                        position.Status = result.State;
                        // Remaining time must be calculated before Info reads it below.
                        // Arrive-and-drive rows show that remaining time instead of the gap.
                        position.CalculateRemainingTime(CurrentRaceTime);
                        position.Info = this._currentSession.EventType == EventType.ArriveAndDrive ? position.RemainingTime : ci.Gap;

                        // New rows join the collection only after all their fields are set, so the
                        // list never shows a half-filled row.
                        if (isNew)
                        {
                            Positions.Add(position);
                        }

                        if (ci.Position == 1)
                        {
                            // Next due time is leader race time plus estimated lap time. For
                            // example 5:00.000 plus 0:45.500 gives 5:45.500. It is left blank
                            // until the leader has more than one lap, because earlier estimates
                            // are not shown.
                            LeaderNextDueTime = ci.NumberOfLaps > 1 ? (ci.RaceTime + ci.EstimatedLaptime).ToShortTimeStringWithMs((TimeStamp.Precision)result.DecPlaces) : "";
                        }

                        index++;
                    }
                }
            }
        }

        /// <summary>
        /// Packs the per-sector array from GetSectorStatus into one value for
        /// PositionViewModel.SectorStates. Each SectorState value must fit in 16 bits, or it spills
        /// into the next sector's field.
        /// </summary>
        private ulong GetSectorStates(string state, int numberOfSplits,
            ResultCompetitorInfo sessionCompetitorInfo, TimeStamp raceTime)
        {
            ulong value = 0;
            var sectorArray = GetSectorStatus(state, numberOfSplits, sessionCompetitorInfo, raceTime);
            for (int i = 0; i < sectorArray.Length; i++)
            {
                // Packs one 16-bit field per sector into a ulong: sector 0 in bits 0-15, sector 1
                // in bits 16-31, sector 2 in bits 32-47. For example {Complete, InSector,
                // NotInSector} becomes Complete | InSector<<16 | NotInSector<<32. At most four
                // sectors fit, and the arrays built here never hold more than three.
                value |= (ulong)sectorArray[i] << i * 16;
            }
            return value;

        }

        /// <summary>
        /// Builds one SectorState per sector for a competitor. The three base states (not yet in
        /// sector, in sector, complete) come from the first matching rule in this order: not seen,
        /// kart unassigned, unmatched transponder, formation or false start, normal. So a
        /// competitor who has not been seen always shows NotSeen, whatever the session state.
        /// </summary>
        private SectorState[] GetSectorStatus(string state, int numberOfSplits, ResultCompetitorInfo ci, TimeStamp raceTime)
        {
            SectorState unseenType;
            SectorState[] array;
            SectorState inSector;
            SectorState complete;

            if (!ci.Seen)
            {
                unseenType = SectorState.NotSeen;
                inSector = SectorState.NotSeen;
                complete = SectorState.NotSeen;
            }
            else if (ci.KartUnassigned)
            {
                unseenType = SectorState.KartUnassigned;
                inSector = SectorState.KartUnassigned;
                complete = SectorState.KartUnassigned;
            }
            else if (ci.IsUnmappedTx && !ci.KartUnassigned)
            {
                unseenType = SectorState.UnmatchedNotInSector;
                inSector = SectorState.UnmatchedInSector;
                complete = SectorState.UnmatchedComplete;
            }
            else if (state == "Formation" || state == "FalseStart")
            {
                unseenType = SectorState.FormationNotInSector;
                inSector = SectorState.FormationInSector;
                complete = SectorState.FormationComplete;
            }
            else
            {
                unseenType = SectorState.NotInSector;
                inSector = SectorState.InSector;
                complete = SectorState.Complete;
            }

            // Two splits give three sectors and three splits also give three, because the finish
            // line counts as a split. Any other split count, including zero and one, gives a
            // single sector.
            switch (numberOfSplits)
            {
                case 2:
                    if (!ci.Seen)
                    {
                        // This array has only two entries, while the seen branches of this case
                        // build three. With numberOfSplits == 2 the packed value therefore depends
                        // on whether the competitor has been seen.
                        array = new[] { SectorState.NotSeen, unseenType };
                    }
                    else
                    {
                        // In the two-split layout a recorded Split2 means every sector is done for
                        // this lap.
                        if (ci.Split2.HasValue)
                        {
                            array = new[] { complete, complete, complete };
                        }
                        else if (ci.Split1.HasValue)
                        {
                            // Split1 only: the first sector is complete, the second is in progress
                            // and the third is not reached. With normal states that gives
                            // {Complete, InSector, NotInSector}.
                            array = new[] { complete, inSector, unseenType };
                        }
                        else
                        {
                            //CurrentLap == 0   --  Checking for state == Running is wrong since we can still show states based on current laps competitors
                            if (ci.NumberOfLaps == 0 && ci.OnCurrentLap)
                            {
                                array = new[] { complete, complete, complete };
                            }
                            else
                            {
                                // No split on this lap yet, so the first sector is in progress and
                                // the others are not reached.
                                array = new[] { inSector, unseenType, unseenType };
                            }
                        }


                        break;
                    }
                    // Unreachable: every branch of the else block above ends in its own break.
                    break;
                case 3:
                    if (!ci.Seen)
                    {
                        // An unseen competitor's base states are all NotSeen, so this gives three
                        // NotSeen entries.
                        array = new[] { SectorState.NotSeen, unseenType, unseenType };
                    }
                    else
                    {
                        if (ci.Split3.HasValue)
                        {
                            array = new[] {complete, complete, complete};
                        }
                        else if (ci.Split2.HasValue)
                        {
                            // Split2 without Split3 means the competitor is in the last sector,
                            // between the second split and the finish.
                            array = new[] { complete, complete, inSector };
                        }
                        else if (ci.Split1.HasValue)
                        {
                            array = new[] { complete, inSector, unseenType };
                        }
                        else
                        {
                            //CurrentLap == 0   --  Checking for state == Running is wrong since we can still show states based on current laps competitors
                            if (ci.NumberOfLaps == 0 && ci.OnCurrentLap)
                            {
                                array = new[] { complete, complete, complete };
                            }
                            else
                            {
                                array = new[] { inSector, unseenType, unseenType };
                            }
                        }


                        break;
                    }
                    break;
                default:
                    if (!ci.Seen)
                    {
                        array = new[] {SectorState.NotSeen};
                    }
                    else
                    {
                        // With a single sector, being on the current lap shows it complete,
                        // otherwise it shows in progress.
                        array = new[] {ci.OnCurrentLap ? complete : inSector};
                    }
                    break;
            }
            
            // Replaces only the first sector with the chequered flag, so the remaining sectors
            // keep showing their progress.
            if (ci.TakenChequeredFlag)
            {
                array[0] = SectorState.ChequeredFlag;
            }

            // Pit status takes precedence over overdue, and both replace only the in-sector
            // entries. Completed and not-yet-reached sectors stay as they are.
            if (ci.InPit)
            {
                // For unseen and kart-unassigned competitors, inSector equals the base state, so
                // every matching entry is replaced. For example, an unseen competitor in the pit
                // with three splits becomes {InPit, InPit, InPit}, while a chequered first entry
                // stays as it is.
                array = array.Select(x => x == inSector ? SectorState.InPit : x).ToArray();
            }
            else if (!ci.KartUnassigned && Calculations.IsOverdue(ci.OverdueThreshold, raceTime))
            {
                array = array.Select(x => x == inSector ? SectorState.Overdue : x).ToArray();
            }
            return array;

        }
    
        private void OnTimingStateChanged(TimingState timingState, bool underYellow)
        {
            this._timingState = timingState;
            // Availability is recomputed first, from the stored state, before the option panels
            // below are chosen.
            this.SetButtonStates();

            // Green-flag options stay visible only until the race clock starts. The
            // CurrentRaceTime setter hides them when time first moves above zero.
            this.ShowGreenFlagOptions = timingState == TimingState.Running && this.CurrentRaceTime == TimeStamp.Zero;
            // In Corporate style an Ended state does not bring up chequered options. Only
            // ChequeredFlag does.
            this.ShowChequeredFlagOptions = timingState == TimingState.ChequeredFlag || this.TimingButtonStyle != TimingButtonsStyleInfo.Corporate && timingState == TimingState.Ended;
            // The manual reset is offered only when the false start did not already reset the
            // clock automatically and time has actually run.
            this.ShowResetClock = timingState == TimingState.FalseStart && !this._timingSettings.AutoResetClockOnFalseStart && this.CurrentRaceTime > TimeStamp.Zero;
            // The red-flag options show only in the RedFlag state, and the yellow options follow
            // the underYellow flag rather than a timing state.
            this.ShowRedFlagOptions = timingState == TimingState.RedFlag;
            this.ShowYellowFlagOptions = underYellow;

            // Once the clock runs, or the green flag is pending, no formation or clock-start
            // buttons may remain visible.
            if (this.CurrentRaceTime != TimeStamp.Zero || this.ShowGreenFlagOptions)
            {
                this.ShowRestartDecoder = false;
                this.ShowStartClock2 = false;
                this.ShowStartClock3 = false;
            }
            else if (this.CurrentRaceTime == TimeStamp.Zero)
            {
                // With the clock at zero, Standard style offers the formation start-clock button
                // in Formation and the false-start one in FalseStart. Any other state hides both.
                this.ShowStartClock2 = timingState == TimingState.Formation && this.TimingButtonStyle == TimingButtonsStyleInfo.Standard;
                this.ShowStartClock3 = timingState == TimingState.FalseStart && this.TimingButtonStyle == TimingButtonsStyleInfo.Standard;
            }
        }

        private void SetButtonStates()
        {
            // A session can be started from Formation, FalseStart, RedFlag or RedFlagFalseStart. Running
            // and Ended are excluded.
            this.CanStartSession =
                this._currentSession != null
                && (this._timingState == TimingState.Formation || this._timingState == TimingState.FalseStart || this._timingState == TimingState.RedFlag || this._timingState == TimingState.RedFlagFalseStart);
            // False start is allowed only while Running, and CanRestartSession follows it through
            // the CanFalseStart setter.
            this.CanFalseStart = this._currentSession != null && this._timingState == TimingState.Running;
            // Yellow requires Running plus a running race clock. Red only requires Running.
            this.CanYellowFlag = this._currentSession != null && this._timingState == TimingState.Running && this.CurrentRaceTime > TimeStamp.Zero;
            this.CanRedFlag = this._currentSession != null && this._timingState == TimingState.Running;
            // Chequered flag is allowed while Running or RedFlag, and also in Ended under
            // Corporate style. For example, Ended in Standard style gives false.
            this.CanChequredFlag = this._currentSession != null && (_timingState == TimingState.Running || _timingState == TimingState.RedFlag || TimingButtonStyle == TimingButtonsStyleInfo.Corporate && _timingState == TimingState.Ended);
            // Manual passings are blocked before the green flag, that is while Formation or FalseStart.
            this.CanAddManualPassing = this._currentSession != null && this._timingState != TimingState.Formation && this._timingState != TimingState.FalseStart;
            // Button visibility depends on the style and the session type, not on the timing
            // state. With no session, Standard style still shows false start, red and yellow.
            this.ShowAllCompetitorsFinished = this.TimingButtonStyle == TimingButtonsStyleInfo.Standard &&
                                              this._currentSession != null && !this._currentSession.IsArriveAndDrive;
            this.ShowFalseStart = this.TimingButtonStyle == TimingButtonsStyleInfo.Standard &&
                                  (this._currentSession == null || !this._currentSession.IsArriveAndDrive);
            this.ShowRestartSession = this.TimingButtonStyle == TimingButtonsStyleInfo.Corporate ||
                                      (this._currentSession != null && this._currentSession.IsArriveAndDrive);
            this.ShowRedFlag = this.TimingButtonStyle == TimingButtonsStyleInfo.Standard &&
                               (this._currentSession == null || !this._currentSession.IsArriveAndDrive);
            this.ShowYellowFlag = this.TimingButtonStyle == TimingButtonsStyleInfo.Standard &&
                                  (this._currentSession == null || !this._currentSession.IsArriveAndDrive);
        }

        #endregion

        #region commands
        
        /// <summary>
        /// Seeds the editor with the normalised current duration before opening the panel.
        /// </summary>
        public void ChangeSessionDuration()
        {
            NewDuration = SessionDuration;
            ShowChangeSessionDurationPanel = true;
        }

        public void CancelChangeDuration()
        {
            ShowChangeSessionDurationPanel = false;
            // Clearing the edit text means the next opening starts from the server duration again.
            NewDuration = null;
        }

        /// <summary>
        /// Text that does not parse leaves the panel open, and the indexer's validation message
        /// stays visible.
        /// </summary>
        public void SaveSessionDuration()
        {
            if (ObriNo.Core.Model.SessionDuration.TryParse(this._newDuration, out var duration))
            {
                UpdateSessionDuration(duration);
                ShowChangeSessionDurationPanel = false;
            }
        }

        private void OnSessionDurationChanged(string duration)
        {
            _duration = duration;
            NotifyOfPropertyChange(nameof(SessionDuration));
        }

        /// <summary>
        /// Choices are matched by enum value and track id. A value with no match, such as a track
        /// not yet loaded, leaves the selection null.
        /// </summary>
        private void OnSessionTimingConfigurationChanged(SessionTimingConfiguration config)
        {
            this.MinLaptimeTimingSetting = config.MinimumLaptime?.DoubleValue;
            this.StartLapTimingSetting = config.StartLapNumber;
            this.SelectedClockStartMode = this.ClockStartModes.FirstOrDefault(x => x.Item == config.ClockStartMode);
            this.SelectedTrack = this.Tracks.FirstOrDefault(t => t.Id == config.TrackId);
        }

        /// <summary>
        /// async void. Only the edit form of the duration and the current direction are sent. The
        /// displayed duration changes only when a SessionDurationChanged notification arrives,
        /// because nothing here writes _duration.
        /// </summary>
        private async void UpdateSessionDuration(SessionDuration newDuration)
        {
            try
            {
                var result = await this._timingServiceClient.ChangeSessionDuration(CurrentSession.SessionId, newDuration.EditValue, this.RemainingDurationDirection);
                if (result.Success)
                {
                }
            }
            catch
            {
            }
        }

        public void SwapRemainingDurationDirection()
        {
            // Flipping the direction re-sends the current duration, because the server only takes
            // the direction together with a duration.
            RemainingDurationDirection = this.RemainingDurationDirection == DurationDirectionInfo.Up ? DurationDirectionInfo.Down : DurationDirectionInfo.Up;
            // If the stored duration does not parse, the direction changes only locally and
            // nothing is sent.
            if (ObriNo.Core.Model.SessionDuration.TryParse(this._duration, out var duration))
            {
                UpdateSessionDuration(duration);
            }
        }

        public async Task ResetClock()
        {
            _logger.Info("==> ResetClock");

            try
            {
                await _timingServiceClient.ResetClock(CurrentSession.SessionId);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The prompt is hidden only after the restart request returns without throwing.
        /// </summary>
        public async Task RestartDecoder()
        {
            this._logger.Info("==> RestartDecoder");

            try
            {
                await this._timingServiceClient.RestartDecoders();
                this.ShowRestartDecoder = false;
            }
            catch
            {
            }
        }

        /// <summary>
        /// StartClock2 and StartClock3 both call StartClock. ShowStartClock2 is set for formation
        /// and ShowStartClock3 for false start.
        /// </summary>
        public Task StartClock2()
        {
            return this.StartClock();
        }

        public Task StartClock3()
        {
            return this.StartClock();
        }


        public async Task StartClock()
        {
            _logger.Info("==> StartClock");

            try
            {
                await _timingServiceClient.StartClock(CurrentSession.SessionId);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unlike most commands here, exceptions are not caught, so they reach the caller,
        /// including RestartSession and the F5 shortcut.
        /// </summary>
        public async Task StartSession()
        {
            _logger.Info("==> StartSession");

            await _timingServiceClient.StartSession(CurrentSession.SessionId);
        }

        public async Task FalseStart()
        {
            _logger.Info("==> FalseStart");

            // The clock reset on a false start follows the AutoResetClockOnFalseStart setting,
            // which also decides whether ShowResetClock is offered afterwards.
            await _timingServiceClient.FalseStartSession(CurrentSession.SessionId, _timingSettings.AutoResetClockOnFalseStart);
        }
        public async Task RestartSession()
        {
            _logger.Info("==> RestartSession");

            // resets unmatched transponders etc.
            var r = await _timingServiceClient.FalseStartSession(CurrentSession.SessionId, true);
            if (r.Success)
            {
                await StartSession();
            }
        }

        public async Task YellowFlag()
        {
            _logger.Info("==> YellowFlag");

            try
            {
                var result = await _timingServiceClient.StartYellowFlag(CurrentSession.SessionId);
            }
            catch
            {
            }
        }

        public async Task EndYellowFlag()
        {
            _logger.Info("==> EndYellowFlag");

            try
            {
                var response = await _timingServiceClient.EndYellowFlag(CurrentSession.SessionId);
            }
            catch
            {
            }
        }

        public async Task RedFlag()
        {
            _logger.Info("==> RedFlag");

            try
            {
                // The paused state after a red flag comes from the SessionTimerPaused
                // notification, so it starts out as running.
                _clockStopped = false; // default
                var response = await _timingServiceClient.RedFlag(CurrentSession.SessionId);
                if (response.Success)
                {
                    Rollback = false;
                    // Offers rollback to the previous lap by default, floored at 0 so that lap 0
                    // does not wrap the unsigned value.
                    RollbackToLap = (uint)Math.Max(0, CurrentLapNumber - 1);
                    FullRestart = false;
                    NotifyOfPropertyChange("StopStartClockText");
                }
            }
            catch
            {
            }
        }

        public async Task ChequredFlag()
        {
            _logger.Info("==> ChequredFlag");

            // Not wrapped in try, so a throwing EndSession also skips the Corporate finish-all
            // step below.
            await _timingServiceClient.EndSession(CurrentSession.SessionId);

            // In Corporate style the chequered flag also finishes all competitors at once.
            if (TimingButtonStyle == TimingButtonsStyleInfo.Corporate)
            {
                AllCompetitorsFinished();
            }
        }

        public void CancelChequeredFlag()
        {
            _logger.Info("==> CancelChequeredFlag");

            _timingServiceClient.CancelChequeredFlag(CurrentSession.SessionId);
        }

        public async Task AddManualPassing()
        {
            _logger.Info("==> AddManualPassing");

            try
            {
                var response = await this._timingServiceClient.AddManualPassing(_currentSession.SessionId, null, null);
            }
            catch
            {
            }

        }

        public void AllCompetitorsFinished()
        {
            _logger.Info("==> AllCompetitorsFinished");

            _timingServiceClient.AllCompetitorsFinished(CurrentSession.SessionId);
        }

        private void FindNextSession()
        {
            // Runs off the UI thread. The current session is captured once so that null checks
            // hold even if it changes during the await.
            Task.Run(async () =>
            {
                // Flags set in this lambda raise their change notifications from the thread-pool
                // thread.
                var sessionInfo = this._currentSession;
                if (sessionInfo == null)
                {
                    this.ClearNextSession();
                    return;
                }

                // Arrive-and-drive events skip the session list, since the next run is started
                // through StartNextArriveAndDriveSession. Only the run panel and the end-of-event
                // choice are set.
                if (sessionInfo.IsArriveAndDrive)
                {
                    ShowNoMoreSessionsMessage = false;
                    ShowStartNextArriveAndDriveSessionPanel = sessionInfo.IsArriveAndDrive;
                    if (!sessionInfo.SeparateArriveAndDriveSessions)
                    {
                        NextSessionCountdown = "Start new run";
                    }
                    
                    // An event that needs completing offers event complete instead of end timing.
                    // Pause is never offered here.
                    if (this._currentSession?.CompleteEventRequired == true)
                    {
                        ShowEventComplete = true;
                        ShowEndTimingForEvent = false;
                        ShowPauseTiming = false;
                    }
                    else
                    {
                        ShowEventComplete = false;
                        ShowEndTimingForEvent = true;
                        ShowPauseTiming = false;
                    }

                    return;
                }

                try
                {
                    ShowStartNextArriveAndDriveSessionPanel = false;

                    var foundNext = false;
                    var response = await _timingServiceClient.GetEventSessionList(sessionInfo.EventId);
                    if (response.Success)
                    {
                        var foundCurr = false;

                        // Only race-type sessions count. The next session is the first scheduled
                        // one that follows the current session in list order.
                        var races = response.Sessions.Where(s => s.Type == SessionListTypeInfo.Race);
                        
                        foreach (var session in races)
                        {
                            // For example, with races [A done, B current, C started, D not
                            // started], B marks the current session, C is skipped because it is
                            // not NotStarted, and D becomes the next session.
                            if (this._currentSession != null && session.Id == this._currentSession.SessionId)
                            {
                                foundCurr = true;
                            }
                            else if (foundCurr && 
                                     session.Status == SessionListStatusInfo.NotStarted)
                            {
                                SetNextSession(session);
                                foundNext = true;
                                break;
                            }
                        }

                        // Also reached when the current race is last or missing from the list,
                        // which shows the no-more-sessions message.
                        if (!foundNext)
                        {
                            ClearNextSession();
                        }
                    }
                }
                catch
                {
                }

            });
        }
        
        public async void TimeNextSession()
        {
            if (NextSession == null)
            {
                return;
            }

            try
            {
                // Asks the server to switch sessions. The screen updates later through
                // SessionChanged, not from this response.
                var response = await _timingServiceClient.ChangeSession(NextSession.EventId, NextSession.SessionId);
                if (response.Success)
                {
                    // switch over message should have been received
                }
            }
            catch
            {
            }
        }

        public async Task EndTimingForEvent()
        {
            var sessionInfo = this._currentSession;
            if (sessionInfo == null)
            {
                return;
            }

            try
            {
                var question = "Are you sure you want to end timing for event " + sessionInfo.EventName + "?";
                var settings = new MetroDialogSettings
                {
                    AffirmativeButtonText = "Yes",
                    NegativeButtonText = "No"
                };

                // Confirmed in a dialog because ending timing stops laps being recorded until
                // another event is selected.
                var res = await _dialog.ShowMessageAsync(question, "WARNING: Selecting yes means no further laps will be recorded until the next event is selected.", MessageDialogStyle.AffirmativeAndNegative, settings);
                if (res == MessageDialogResult.Affirmative)
                {
                    await this.ExecuteEndTimingForEvent();
                }
            }
            catch
            {
            }
        }

        public async Task EventComplete()
        {
            var sessionInfo = this._currentSession;
            if (sessionInfo == null)
            {
                return;
            }

            try
            {
                var msgTitle = "Complete event";
                var msgContents = "Complete event and send result emails?";
                var settings = new MetroDialogSettings
                {
                    AffirmativeButtonText = "Yes",
                    NegativeButtonText = "No"
                };

                var res = await _dialog.ShowMessageAsync(msgTitle, msgContents, MessageDialogStyle.AffirmativeAndNegative, settings);
                if (res == MessageDialogResult.Affirmative)
                {
                    // Completes the event id of the session current after the dialog closes,
                    // rather than the sessionInfo captured before it.
                    var response = await _timingServiceClient.CompleteEvent(this._currentSession.EventId, false);

                    if (response.Success)
                    {
                        // Success
                    }
                }
            }
            catch
            {
            }
        }

        public async Task PauseTiming()
        {
            var sessionInfo = this._currentSession;
            if (sessionInfo == null)
            {
                return;
            }

            try
            {
                var settings = new MetroDialogSettings
                {
                    AffirmativeButtonText = "Yes",
                    NegativeButtonText = "No"
                };

                var res = await _dialog.ShowMessageAsync("Are you sure you want to pause timing?", "WARNING: Selecting yes means no further laps will be recorded until the next session is selected.", MessageDialogStyle.AffirmativeAndNegative, settings);
                if (res == MessageDialogResult.Affirmative)
                {
                    // A confirmed pause sends the same end-timing-for-event request as
                    // EndTimingForEvent. Only the dialog wording differs.
                    await this.ExecuteEndTimingForEvent();
                }
            }
            catch
            {
            }
        }

        public async Task StartNextArriveAndDriveSession()
        {
            try
            {
                if (this._currentSession != null)
                {
                    // Nothing is sent when no session is loaded. The new run arrives through the
                    // normal session notifications.
                    await _timingServiceClient.StartNextArriveAndDriveRun(this._currentSession.EventId);
                }
            }
            catch
            {
            }
        }

        private async Task ExecuteEndTimingForEvent()
        {
            try
            {
                // Reads _currentSession when the call is made, after any dialog has closed.
                var response = await _timingServiceClient.EndTimingForEvent(this._currentSession.EventId, false);
                if (response.Success)
                {
                    // success
                }
            }
            catch
            {
            }
        }
        
        
        public void SetNextSession(SessionListInfo session)
        {
            // With no competitors yet, this watches grid changes so the button enables once a grid
            // exists. The check below needs more than one competitor, while the initial HasGrid
            // needs only one.
            if (session.NumberOfCompetitors < 1)
            {
                // Grid changes for other sessions are ignored. For example, a grid update with two
                // competitors for the next session enables timing it, while one with a single
                // competitor leaves it disabled.
                this._nextSessionGridChangedSubscription = this._timingServiceClient.SessionGridChanged
                    .Where(x => this.NextSession != null && x.SessionId == this.NextSession.SessionId).Subscribe(x =>
                    {
                        this.NextSession.HasGrid = x.SessionCompetitors.Length > 1;
                        this.NotifyOfPropertyChange("CanTimeNextSession");
                        this.NotifyOfPropertyChange("TimeNextSessionText");
                    });
            }

            // A session with competitors, or with transponders assigned automatically, counts as
            // having a grid. For example, zero competitors with auto-assign gives true.
            NextSession = new NextSessionInfo
            {
                EventId = session.EventId,
                SessionId = session.Id,
                SessionName = session.Name,
                ScheduledStartTime = session.ScheduledStartTime,
                HasGrid = session.NumberOfCompetitors > 0 || session.AutoAssignTransponders
            };
            this.NotifyOfPropertyChange("NextSession");
            ShowTimeNextSession = true;
            ShowNoMoreSessionsMessage = false;
            ShowEndTimingForEvent = false;
            // Pause and event complete exclude each other: an event that needs completing shows
            // event complete, any other event shows pause, and arrive-and-drive shows neither.
            ShowPauseTiming = !_currentSession.IsArriveAndDrive && !_currentSession.CompleteEventRequired;
            ShowEventComplete = !_currentSession.IsArriveAndDrive && _currentSession.CompleteEventRequired;
            ShowStartNextArriveAndDriveSessionPanel = false;
            NotifyOfPropertyChange("CanTimeNextSession");
            NotifyOfPropertyChange("TimeNextSessionText");
        }

        public void ClearNextSession()
        {
            // Disposes the grid watch so it never updates a cleared or replaced next session.
            this._nextSessionGridChangedSubscription.SafeDispose();
            // Nulling the field after disposal lets a later SetNextSession start a new grid watch
            // from a clean state.
            this._nextSessionGridChangedSubscription = null;
            
            NextSession = null;
            this.NotifyOfPropertyChange("NextSession");
            ShowTimeNextSession = false;
            ShowNoMoreSessionsMessage = true;
            // Null session yields false for both options, which hides end-timing and
            // event-complete.
            this.ShowEndTimingForEvent = this._currentSession?.CompleteEventRequired == false;
            this.ShowEventComplete = this._currentSession?.CompleteEventRequired ?? false;
            this.ShowPauseTiming = false;
            this.NotifyOfPropertyChange("CanTimeNextSession");
            this.NotifyOfPropertyChange("TimeNextSessionText");
        }

        public async void ApplyRollback()
        {
            try
            {
                // Rolls back to the chosen lap, with the unsigned lap number cast to int for the
                // request. Changes to the screen arrive through notifications.
                var response = await this._timingServiceClient.RollbackToLap(this._currentSession.SessionId, (int)RollbackToLap, RollbackModeInfo.LapCompleted);
                if (response.Success)
                {
                    // status updated via notification
                }
            }
            catch
            {
            }
        }

        public async void ApplyFullRestart()
        {
            try
            {
                // A full restart is a rollback to lap 0 followed by a clock reset. The reset
                // happens only if the rollback succeeded.
                var response = await this._timingServiceClient.RollbackToLap(this._currentSession.SessionId, 0, RollbackModeInfo.LapCompleted);
                if (response.Success)
                {
                    await this._timingServiceClient.ResetClock(this._currentSession.SessionId);
                }
            }
            catch
            {
            }
        }

        public async Task StopStartClock()
        {
            try
            {
                // Resumes or pauses depending on _clockStopped. The flag itself changes only when
                // the paused or resumed notifications arrive, so a failed request leaves the
                // button as it was.
                if (this._clockStopped)
                {
                    var response = await this._timingServiceClient.ResumeTimer(this._currentSession.SessionId);
                    if(!response.Success)
                    {
                        return;
                    }
                }
                else
                {
                    var response = await this._timingServiceClient.PauseTimer(this._currentSession.SessionId);
                }
                
                // status updated via notification
            }
            catch
            {
            }
        }
        
        public async Task PrintRestartList()
        {
            // Once laps exist the restart list defaults to the running positions, otherwise to the
            // starting order.
            var defaultFormat = CurrentLapNumber > 0
                    ? GridReportFormat.GridFull
                    : GridReportFormat.GridList;
            // The options object is captured by the print callback, so the grid format selected in
            // the flyout when printing is the one sent.
            var po = new PrintGridOptionsViewModel(defaultFormat);
            await _printOptionsFlyout.Show("Restart List", ReportTypeInfo.Grid, true, po, async (pdf, copies) =>
            {
                return await _timingServiceClient.Reports.PrintRestartOrder(_currentSession.SessionId, po.SelectedGridFormat.Item, pdf, copies);
            });
        }

        public async void ApplyRedFlagTime()
        {
            try
            {
                // Text that does not parse sends nothing. A parsed time is passed to PauseTimer,
                // which sets the elapsed time while the timer is paused.
                var sessionTime = ParseSessionTime(RedFlagSessionTime);
                if (sessionTime != null)
                {
                    var response = await this._timingServiceClient.PauseTimer(this._currentSession.SessionId, sessionTime);
                    if (response.Success )
                    {
                        // status updated via notification
                    }
                }
            }
            catch
            {
            }
        }

        private TimeSpan? ParseSessionTime(string sessionTime)
        {
            if (String.IsNullOrWhiteSpace(sessionTime))
            {
                return null;
            }
            // Fields are read right to left in meaning: one part is seconds, two are m:s, three
            // are h:m:s. For example "1:05" gives 65 s. Parts beyond the third are ignored, and
            // values such as 90 seconds are accepted and carried over.
            var splitTime = sessionTime.Split(':');

            int hours = 0;
            int minutes = 0;
            int seconds = 0;
            bool success = true;

            // Four or more parts use only the first three. For example, "1:2:3:4" gives 1 h 2 min
            // 3 s.
            if (splitTime.Length >= 3)
            {
                success = int.TryParse(splitTime[0], out hours);
                success &= int.TryParse(splitTime[1], out minutes);
                success &= int.TryParse(splitTime[2], out seconds);
            }
            else if (splitTime.Length == 2)
            {
                success = int.TryParse(splitTime[0], out minutes);
                success &= int.TryParse(splitTime[1], out seconds);
            }
            else if (splitTime.Length == 1)
            {
                success = int.TryParse(splitTime[0], out seconds);
            } 

            // Any part that fails to parse rejects the whole text. A leading minus sign does
            // parse, so "-5" gives minus five seconds.
            if(!success)
            {
                return null;
            }

            // TimeSpan normalises values that overflow a field. For example, "0:90" gives 1 min 30
            // s.
            return new TimeSpan(hours, minutes, seconds);
        }

        public void ChangeSessionSettings()
        {
            // The summary panel hides automatically, because its visibility is computed from this
            // flag.
            this.ShowEditTimingSettingsPanel = true;
        }

        public async Task UpdateTimingSettings()
        {
            var trackId = this.SelectedTrack?.Id;
            // With no mode selected, the clock starts on the first passing received.
            var startMode = this.SelectedClockStartMode?.Item ?? ClockStartMode.FirstPassingReceived;
            var minLapTime = this.MinLaptimeTimingSetting is null ? (TimeStamp?) null : new TimeStamp(this.MinLaptimeTimingSetting.Value);
            try
            {
                var response = await this._timingServiceClient.ChangeSessionTimingConfiguration(trackId, startMode, minLapTime, this.StartLapTimingSetting);
                if (response.Success)
                {
                    // The editor closes only on a successful response. A failure or exception
                    // leaves it open with the operator's values.
                    this.ShowEditTimingSettingsPanel = false;
                }
            }
            catch
            {
            }
        }

        public void CancelEditTimingSettings()
        {
            this.ShowEditTimingSettingsPanel = false;
        }

        public void ToggleExpandState()
        {
            this.IsExpanded = !this.IsExpanded;
        }

        /// <summary>
        /// Debounce: each call restarts the per-key timer, so the action runs once after the delay
        /// with no new calls. The first action registered for a key is kept, and it fires on a
        /// thread-pool thread.
        /// </summary>
        private void Delay(string key, double delay, Action action)
        {
            if (!_timers.TryGetValue(key, out var timer))
            {
                timer = new System.Timers.Timer(delay)
                {
                    AutoReset = false
                };
                // The handler is attached only when the timer is created, so a later action for
                // the same key is ignored.
                timer.Elapsed += (sender, args) => action.Invoke();

                _timers[key] = timer;
            }
            // Stop then Start restarts the countdown. For example, with a 500 ms delay, calls at 0
            // and 300 ms fire the action once, at about 800 ms.
            timer.Stop();
            timer.Start();
        }

        #endregion

        /// <summary>
        /// Details of the following race found by FindNextSession. Only HasGrid raises change
        /// notifications, since the other fields are set once when the object is built.
        /// </summary>
        public class NextSessionInfo : NotifyObject
        {
            public int EventId { get; set; }

            public int SessionId { get; set; }

            public string SessionName { get; set; }

            public DateTime? ScheduledStartTime { get; set; }

            private bool _hasGrid;

            public bool HasGrid
            {
                get => _hasGrid;
                set => Set(ref _hasGrid, value);
            }
        }
    }
}
