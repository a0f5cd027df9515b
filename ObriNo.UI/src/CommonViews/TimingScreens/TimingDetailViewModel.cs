/*
 * Keeps a flat, sequence-ordered list of per-competitor lap rows (Laps) in step with a timing
 * service, alongside a top-three best-lap list, an overdue-competitor list and alerts.
 * InitializeForSession stores the session id and, while the screen is active, tears down and
 * re-runs SetUp; OnActivate runs SetUp too. SetUp subscribes to service streams filtered to that
 * session, then loads the session, possibly its result, and its laps. Lap batches go through
 * UpdateLaps, which merges them into Laps, trims and re-marks grid status, rebuilds the context
 * menu and picks MustShowLap. Result messages go through OnMappedResultChanged into the best-lap,
 * overdue and competitor-colour data. Context menu actions, row edits and drag-and-drop send
 * commands to the service or to constructor callbacks and do not change rows locally.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Timing;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using Castle.Core.Internal;
using GongSolutions.Wpf.DragDrop;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    /// <summary>
    /// Implements the drag-source and drop-target interfaces so that fallback-timing rows can be
    /// dragged to a new place in the list, which re-times that passing through the service.
    /// </summary>
    public class TimingDetailViewModel : ScreenEx, ITimingView, IDisposable, IDragSource, IDropTarget
    {
        /// <summary>
        /// Labels for the context menu entries built in SetContextItems.
        /// </summary>
        private const string _setFirstLap = "Set as first lap";
        private const string _setRestartLap = "Set as restart lap";
        private const string _setFirstFinisher = "Set as first finisher";
        private const string _ignore = "Ignore lap";
        private const string _insertManual = "Insert manual passing";
        private const string _disallowLaptimes = "Disallow laptime";
        private const string _allowLaptimes = "Allow laptime";

        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly ILogger _logger;
        private readonly ITimingSettings _timingSettings;
        /// <summary>
        /// Called with event competitor id, race competitor id, class code, competitor number,
        /// name, kart number, kart id and a default tyre value, from EditCompetitorLap.
        /// </summary>
        private readonly Func<int, int, string, string, string, string, int?, TyreTypeInfo, Task> _editLiveCompetitor;

        /// <summary>
        /// Zero means no session: SetUp then skips GetSession and clears the map and rows.
        /// </summary>
        private int _sessionId;
        /// <summary>
        /// Chooses which raw timestamp is sent when an unassigned photocell row is assigned in
        /// EditCompetitorLap.
        /// </summary>
        private TimingSource _primaryTimingSource;
        /// <summary>
        /// Disposed and cleared both on deactivation and before InitializeForSession re-runs SetUp,
        /// so each SetUp starts from an empty list.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        /// <summary>
        /// Replaced by the loaded session's TimeStampPrecision; every formatted lap, race, sector
        /// and best time uses it.
        /// </summary>
        private TimeStamp.Precision _precision = TimeStamp.Precision.Thousandths;


        /// <summary>
        /// The three assign callbacks are wrapped so that the caller gets, besides the row data, a
        /// lookup function that reads the current Laps when it is invoked, not when it is built.
        /// </summary>
        public TimingDetailViewModel(
            ITimingServiceClient timingServiceClient,
            IDispatcherScheduler dispatcherScheduler,
            ILogger logger,
            ITimingSettings timingSettings,
            Action<int, Func<int, Tuple<bool, short?, int>>> assignCompetitor,
            Action<long, RawTimeStamp, TimeStamp?, Func<int, Tuple<int, LapStatus, TimeStamp?, TimeStamp>[]>> assignPhotocellPassing,
            Action<long, TimeStamp, TimeStamp?, LapSource, Func<int, Tuple<int, LapStatus, TimeStamp?, TimeStamp>[]>> assignLap,
            Func<int, int, string, string, string, string, int?, TyreTypeInfo, Task> editLiveCompetitor
        )
        {
            _timingServiceClient = timingServiceClient;
            _dispatcherScheduler = dispatcherScheduler;
            _logger = logger;
            _timingSettings = timingSettings;
            _editLiveCompetitor = editLiveCompetitor;

            // The lookup handed out takes an event competitor id and returns (false, null, 0) when
            // no row has it, else (true, row count, race competitor id of the first such row);
            // three rows for event competitor 7 under race competitor 42 give (true, 3, 42).
            _assignCompetitor =
                tx =>
                {
                    assignCompetitor(tx, ecid =>
                    {
                        List<TimingDetailCompetitorLapViewModel> competitorLaps = Laps.Where(p => p.EventCompetitorId == ecid).ToList();

                        if (!competitorLaps.Any())
                        {
                            return Tuple.Create<bool, short?, int>(false, null, 0);
                        }

                        return Tuple.Create(true, (short?) competitorLaps.Count, competitorLaps.First().RaceCompetitorId);
                    });
                };

            // For each row of the given event competitor the lookup yields lap count, status,
            // fallback timestamp if present or else primary timestamp, and lap time.
            _assignPhotocellPassing =
                (auxPassingId, auxTimestamp, auxRaceTime) =>
                {
                    assignPhotocellPassing(auxPassingId, auxTimestamp, auxRaceTime,
                        ec => Laps.Where(p=> p.EventCompetitorId == ec)
                            .Select(l => Tuple.Create(l.Laps, l.Status, l.FallbackTimestamp ?? l.PrimaryTimestamp, l.LapTime)).ToArray());
                };

            // Same per-competitor lap lookup as the photocell wrapper, passed with the lap id,
            // timestamp, race time and source.
            _assignLap =
                (lapId, timestamp, raceTime, sts) =>
                {
                    assignLap(lapId, timestamp, raceTime, sts,
                        ec => Laps.Where(p=> p.EventCompetitorId == ec)
                            .Select(l => Tuple.Create(l.Laps, l.Status, l.FallbackTimestamp ?? l.PrimaryTimestamp, l.LapTime)).ToArray());
                };

            // Keyed by race competitor id; filled from result messages and read by UpdateValues
            // for number colours and grid data.
            _competitorMap = new Dictionary<int, MappedResult>();


            Laps = new BindableCollection<TimingDetailCompetitorLapViewModel>();
            SelectedLaps = new BindableCollection<TimingDetailCompetitorLapViewModel>();
            // Every selection change rebuilds the context menu for the new selection.
            SelectedLaps.CollectionChanged += OnSelectedLapsChanged;

            BestLaps = new BindableCollection<BestLaptimeViewModel>();
            OverdueCompetitors = new BindableCollection<OverdueCompetitorsViewModel>();
            Alerts = new BindableCollection<AlertViewModel>();

            _contextItems = new BindableCollection<MenuItemViewModel>();

            // Starting widths; sector and aux column visibility flags are set later by LoadLaps
            // and UpdateValues.
            ColWidths = new ColWidths
            {
                Info = 30,
                Number = 40,
                RaceTime = 80,
                S1Time = 60,
                S2Time = 60,
                S3Time = 60,
                LapTime = 70,
                Laps = 40,
                Hits = 35,
                Signal = 40,
                Source = 50,
                Transponder = 75,
                TimeOfDay = 85,
                AuxTimeOfDay = 85,
                AuxLaptime = 70
            };
        }

        /// <summary>
        /// Keeps ContextItems matched to the current selection.
        /// </summary>
        private void OnSelectedLapsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SetContextItems();
        }

        /// <summary>
        /// Plain field without change notification; while it is true SetContextItems leaves the
        /// menu as it is.
        /// </summary>
        private bool _contextMenuOpen;

        public bool ContextMenuOpen
        {
            get
            {
                return _contextMenuOpen;
            }
            set
            {
                _contextMenuOpen = value;
            }
        }

        /// <summary>
        /// Rebuilds ContextItems from SelectedLaps: single-row entries first, then Ignore, Allow or
        /// Disallow, then the status submenu and manual insert, and a Status entry that is always
        /// added even when its submenu is empty. With nothing selected, All is true on an empty
        /// set, so Ignore, Disallow and the status items are added with empty id lists.
        /// </summary>
        private void SetContextItems()
        {
            // Rebuilding while the menu is shown would replace the items under the user; the
            // rebuild is skipped and the old items stay.
            if (ContextMenuOpen)
            {
                return;
            }

            // base menu
            List<MenuItemViewModel> items = new List<MenuItemViewModel>();
            // status submenu
            List<MenuItemViewModel> statusItems = new List<MenuItemViewModel>();

            if (SelectedLaps.Count == 1)
            {
                var lap = SelectedLaps[0];

                // Both labels run the same SetAsFirstLap call; only the text differs by whether
                // the row follows a red flag.
                if (IsRestart(lap))
                {
                    items.Add(new MenuItemViewModel(_setRestartLap, x => SetAsFirstLap(lap.PassingId), null, "SetFirstLap") { CanCheck = false });
                }
                else
                {
                    items.Add(new MenuItemViewModel(_setFirstLap, x => SetAsFirstLap(lap.PassingId), null, "SetFirstLap") { CanCheck = false });
                }

                // In the live session, first finisher can only be set once the chequered flag is out or
                // timing has ended.
                if (!IsCurrentSession || (IsCurrentSession && (CurrentTimingState.Item2 == TimingState.ChequeredFlag || CurrentTimingState.Item2 == TimingState.Ended)))
                {
                    // Only race or slow-down rows can be offered as first finisher.
                    if (lap.Status == LapStatus.Valid || lap.Status == LapStatus.SlowDown)
                    {
                        items.Add(new MenuItemViewModel(_setFirstFinisher, x => SetAsFirstFinisher(lap.PassingId), null, "SetFirstFinisher") { CanCheck = false });
                    }
                }
            }

            // Distinct statuses present in the selection; one entry means the selection is
            // uniform.
            List<LapStatus> statusesInSelection = SelectedLaps.GroupBy(l => l.Status).Select(x => x.Key).ToList();
            // Pairs race competitor id with passing id; the bulk service calls send only the
            // passing ids.
            List<Tuple<int, long>> laps = SelectedLaps.Select(x => Tuple.Create(x.RaceCompetitorId, x.PassingId)).ToList();

            // Ignore is offered only when no selected row is already malfunction, missed, ignored
            // or from fallback timing.
            if (SelectedLaps.All(x => x.Status != LapStatus.Malfunction && x.Status != LapStatus.Missed && x.Status != LapStatus.Ignored && x.Source != LapSource.FallbackTiming))
            {
                items.Add(new MenuItemViewModel(_ignore, async x =>
                {
                    await SetLapStatus(laps, LapStatus.Ignored);
                }, null, "IgnoreLap") { CanCheck = false });
            }

            // A mixed selection, such as one disallowed and one allowed row, or an incomplete row
            // that is not disallowed, gets neither entry.
            if (SelectedLaps.All(l => !l.LapTimeDisallowed && l.IsComplete))
            {
                items.Add(
                    new MenuItemViewModel(_disallowLaptimes, async x =>
                    {
                        await DisallowLapTimes(laps);
                    }, null, "DisallowLapTime") { CanCheck = false });
            }
            else if (SelectedLaps.All(l => l.LapTimeDisallowed))
            {
                items.Add(
                    new MenuItemViewModel(_allowLaptimes, async x =>
                    {
                        await AllowLapTimes(laps);
                    }, null, "AllowLapTime") { CanCheck = false });
            }


            // With a mixed selection this is the enum default, so neither Race nor Slow down shows
            // as ticked unless the default is one of them.
            LapStatus selectedStatus = statusesInSelection.Count == 1 ? statusesInSelection[0] : default;
            // Any formation (Regular) row in the selection suppresses the Race and Slow down items
            // and the manual insert.
            if (statusesInSelection.All(s=> s != LapStatus.Regular))
            {
                statusItems.Add(new MenuItemViewModel("Race",
                    async x =>
                    {
                        await SetLapStatus(laps, LapStatus.Valid);
                    }
                    , null, "SetRaceStatus") { CanCheck = true, Selected = selectedStatus == LapStatus.Valid });
                statusItems.Add(new MenuItemViewModel("Slow down",
                    async x =>
                    {
                        await SetLapStatus(laps, LapStatus.SlowDown);
                    }
                    , null, "SetSlowdownStatus") { CanCheck = true, Selected = selectedStatus == LapStatus.SlowDown });

                if (SelectedLaps.Count == 1)
                {
                    items.Add(
                       new MenuItemViewModel(_insertManual,
                       async x =>
                       {
                           // SelectedLaps[0] is read when the item is clicked, not when the menu
                           // is built.
                           await InsertManualLap(SelectedLaps[0]);
                       }, null, null));
                }
            }

            items.Add(new MenuItemViewModel("Status", null, statusItems));

            // Clear then AddRange replaces the whole menu in place so the bound collection
            // instance never changes.
            _contextItems.Clear();
            _contextItems.AddRange(items);
        }

        /// <summary>
        /// Walks upward from the lap through Laps: a formation row ends the search with false, a
        /// red-flag row with true. Rows [RedFlag, Valid, lap] give true; [Regular, Valid, lap] give
        /// false. A lap not in Laps gives index -1, the loop does not run and the result is false.
        /// </summary>
        private bool IsRestart(TimingDetailCompetitorLapViewModel lap)
        {
            if (lap.Status == LapStatus.Regular)
            {
                return false;
            }

            if (lap.Status == LapStatus.RedFlag || lap.Status == LapStatus.RedFlagStart)
            {
                return true;
            }

            for (int i = Laps.IndexOf(lap) - 1; i >= 0; i--)
            {
                var prev = Laps[i];
                if(prev.Status == LapStatus.Regular)
                {
                    return false;
                }
                if(prev.Status == LapStatus.RedFlag || prev.Status == LapStatus.RedFlagStart)
                {
                    return true;
                }
            }

            return false;
        }

        #region Bindings

        public string Name
        {
            get { return "Timing Detail"; }
        }

        /// <summary>
        /// Always a new, empty read-only collection.
        /// </summary>
        public IReadOnlyCollection<ICompetitorStatusViewModel> Competitors
        {
            get { return new ReadOnlyCollection<ICompetitorStatusViewModel>(new List<ICompetitorStatusViewModel>()); }
        }

        public IObservableCollection<TimingDetailCompetitorLapViewModel> Laps { get; }

        public IObservableCollection<TimingDetailCompetitorLapViewModel> SelectedLaps { get; }

        public IObservableCollection<BestLaptimeViewModel> BestLaps { get; }

        public IObservableCollection<OverdueCompetitorsViewModel> OverdueCompetitors { get; }

        public IObservableCollection<AlertViewModel> Alerts { get; }

        private readonly BindableCollection<MenuItemViewModel> _contextItems;
        public IObservableCollection<MenuItemViewModel> ContextItems
        {
            get { return _contextItems; }
        }

        public ColWidths ColWidths { get; }

        private TimingDetailCompetitorLapViewModel _mustShowLap;
        /// <summary>
        /// Set only by SetTopLap after each lap batch; ShouldScroll reads it.
        /// </summary>
        public TimingDetailCompetitorLapViewModel MustShowLap
        {
            get { return _mustShowLap; }
            set
            {
                Set(ref _mustShowLap, value);
            }
        }

        /// <summary>
        /// The predicate allows scrolling when there are no new items, no MustShowLap, or none of
        /// the new items is an unassigned photocell row; one such row among the new items stops the
        /// scroll.
        /// </summary>
        public Func<IEnumerable, bool> ShouldScroll
        {
            get
            {
                return
                    newItems => newItems == null || MustShowLap == null ||
                                newItems.OfType<TimingDetailCompetitorLapViewModel>().All(i =>
                                    i.Source != LapSource.Photocell || !i.IsUnassigned);
            }
        }

        #endregion


        private bool _isCurrentSession;
        /// <summary>
        /// Set in OnSessionChanged; true only when the message's session id equals _sessionId and
        /// that session is the loaded one.
        /// </summary>
        public bool IsCurrentSession
        {
            get { return _isCurrentSession; }
            set { Set(ref _isCurrentSession, value); }
        }

        private bool _suspendAutoScroll;
        /// <summary>
        /// True from StartDrag until the drag ends, is cancelled or fails.
        /// </summary>
        public bool SuspendAutoScroll
        {
            get { return _suspendAutoScroll; }
            set { Set(ref _suspendAutoScroll, value); }
        }

        private SessionState _sessionState;
        public SessionState SessionState
        {
            get { return _sessionState; }
            set { Set(ref _sessionState, value); }
        }

        private Tuple<int, TimingState> _currentTimingState;
        /// <summary>
        /// Holds the session id and timing state of the latest timing-state message;
        /// SetContextItems reads Item2 for the first-finisher rule.
        /// </summary>
        public Tuple<int, TimingState> CurrentTimingState
        {
            get { return _currentTimingState; }
            set { Set(ref _currentTimingState, value); }
        }

        /// <summary>
        /// async void, so SetUp must not throw: all of its work sits in a try that swallows
        /// exceptions.
        /// </summary>
        protected override async void OnActivate()
        {
            base.OnActivate();

            await SetUp();
        }

        /// <summary>
        /// After this, no stream updates arrive until SetUp runs again on the next activation or
        /// session change.
        /// </summary>
        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);

            _subscriptions.ForEach(x => x.Dispose());

            _subscriptions.Clear();
        }

        /// <summary>
        /// Both are set from the loaded session in SetUp: _isRace drives lead-lap and grid display,
        /// _splitGrid keys grid marking by class code.
        /// </summary>
        private bool _isRace;
        private bool _splitGrid;
        private readonly Action<int> _assignCompetitor;
        private readonly Action<long, RawTimeStamp, TimeStamp?> _assignPhotocellPassing;
        private readonly Action<long, TimeStamp, TimeStamp?, LapSource> _assignLap;

        /// <summary>
        /// Collections are cleared only when the session id changes, so re-initialising the same
        /// session keeps rows. A null sessionInfo stores id 0 and the default source. When the
        /// screen is inactive only the fields are stored and OnActivate runs SetUp later.
        /// </summary>
        public async Task InitializeForSession(SessionInfo sessionInfo, IReadOnlyCollection<SessionCompetitorInfo> sessionCompetitors, Action<ICompetitorStatusViewModel, IReadOnlyCollection<KartSummaryInfo>> updateCompetitorKarts)
        {
            _logger.Info($"LoadSessionCompetitors sid: {sessionInfo?.SessionId}");

            if (_sessionId != sessionInfo?.SessionId)
            {
                // Each collection is cleared through TryClear so one failing Clear does not stop
                // the rest.
                TryClear(Laps, nameof(Laps));
                TryClear(SelectedLaps, nameof(SelectedLaps));
                TryClear(BestLaps, nameof(BestLaps));
                TryClear(OverdueCompetitors, nameof(OverdueCompetitors));
                TryClear(Alerts, nameof(Alerts));

            }
            _sessionId = sessionInfo?.SessionId ?? 0;
            _primaryTimingSource = sessionInfo?.PrimaryTimingSource ?? default(TimingSource);

            // Old subscriptions are disposed before SetUp adds new ones, which keep the order
            // subscribe, load session, load result, load laps.
            if (IsActive)
            {
                _subscriptions.ForEach(x => x.Dispose());
                _subscriptions.Clear();
                await SetUp();
            }
        }

        /// <summary>
        /// Logs a warning with the exception instead of throwing.
        /// </summary>
        private void TryClear<T>(ICollection<T> collection, string name)
        {
            try
            {
                collection.Clear();
            }
            catch(Exception e)
            {
                _logger.WarnFormat($"Error clearing collection {name}", e);
            }
        }

        /// <summary>
        /// Subscribes first, then loads the session; on success it applies race, split-grid and
        /// precision settings, resynchronises a current session or loads the result of a session
        /// that is not in progress, and loads laps. Any exception stops the remaining steps and is
        /// swallowed; subscriptions already added stay in _subscriptions.
        /// </summary>
        private async Task SetUp()
        {
            try
            {
                // Messages for other sessions are dropped; the rest are handled on the dispatcher
                // scheduler, where UpdateLaps changes the bound collections.
                _subscriptions.Add(_timingServiceClient.LapsChanged
                    .Where(l=> l.SessionId == _sessionId)
                    .ObserveOn(_dispatcherScheduler).Subscribe(
                    x =>
                    {
                        UpdateLaps(x.ChangedLaps, x.MaxSequence);
                    }));

                // Not filtered by session: OnSessionChanged compares the id for IsCurrentSession,
                // but SessionState is taken from whichever session's message arrives.
                _subscriptions.Add(_timingServiceClient.SessionChanged
                    .ObserveOn(_dispatcherScheduler).Subscribe(
                        x =>
                        {
                            OnSessionChanged(x.Session);
                        }));

                _subscriptions.Add(_timingServiceClient.SessionResultChanged
                    .Where(x => x.Result != null && x.Result.SessionId == _sessionId)
                    .ObserveOn(_dispatcherScheduler).Subscribe(
                    x =>
                    {
                        OnResultChanged(x.Result);
                    }));
                
                // Only null messages are filtered, so CurrentTimingState may hold the state of any
                // session.
                _subscriptions.Add(_timingServiceClient.TimingStateChanged
                    .Where(x => x != null)
                    .ObserveOn(_dispatcherScheduler).Subscribe(m =>
                        {
                            CurrentTimingState = Tuple.Create(m.SessionId, m.TimingState);
                        }));

                // A confirmed result triggers a full reload through GetSessionResult.
                _subscriptions.Add(_timingServiceClient.ConfirmedResultChanged
                    .Where(x => x.SessionId == _sessionId)
                    .ObserveOn(_dispatcherScheduler).Subscribe(async x =>
                    {
                       await OnConfirmedResultChanged();
                    }));

                // Both session-event streams end in OnSessionEventsChanged, which has an empty
                // body.
                _subscriptions.Add(_timingServiceClient.SessionEventAdded
                    .Where(x => x.SessionId == _sessionId)
                    .ObserveOn(_dispatcherScheduler).Subscribe(
                        x =>
                        {
                            OnSessionEventsChanged();
                        }));

                _subscriptions.Add(_timingServiceClient.SessionEventUpdated
                    .Where(x => x.SessionId == _sessionId)
                    .ObserveOn(_dispatcherScheduler).Subscribe(
                        x =>
                        {
                            OnSessionEventsChanged();
                        }));

                GetSessionArgs.Response loadSessionResult;

                if (_sessionId > 0)
                {
                    loadSessionResult = await _timingServiceClient.GetSession(_sessionId);
                }
                else
                {
                    // we have no session loaded
                    loadSessionResult = new GetSessionArgs.Response
                    {
                        Success = false
                    };
                }

                if (loadSessionResult.Success)
                {
                    // The session's precision is applied before LoadResult and LoadLaps so that
                    // their formatted times use it.
                    _isRace = loadSessionResult.Success && loadSessionResult.Session.IsRace;
                    _splitGrid = loadSessionResult.Session.SplitGridByClass || loadSessionResult.Session.SplitGridBySubClass;
                    _precision = (TimeStamp.Precision)loadSessionResult.Session.TimeStampPrecision;
                    OnSessionChanged(loadSessionResult.Session);

                    // A current session is resynchronised rather than loaded here; otherwise a
                    // result is loaded only when the session is not in progress. Laps load in both
                    // cases.
                    if (IsCurrentSession)
                    {
                        await _timingServiceClient.Resynchronize();
                    }
                    else if (loadSessionResult.Session.Status != SessionState.InProgress)
                    {
                        await LoadResult();
                    }

                    await LoadLaps();
                }
                else
                {
                    // Without a session, no competitor colours or rows remain.
                    _competitorMap.Clear();
                    Laps.Clear();
                }
            }
            catch (Exception)
            {

            }
        }

        private void OnSessionChanged(SessionInfo sessionInfo)
        {
            // SessionState falls back to Unknown when the message has no session.
            IsCurrentSession = sessionInfo != null && sessionInfo.SessionId == _sessionId && sessionInfo.IsCurrentlyLoadedSession;
            SessionState = sessionInfo?.Status ?? SessionState.Unknown;
        }

        private async Task OnConfirmedResultChanged()
        {
            await LoadResult();
        }

        /// <summary>
        /// Maps the stored result: the overdue flag is set from not being a finisher, and race time
        /// fills the last-lap timestamp slot, so non-finishers are listed as overdue, ordered by
        /// race time. Failures and unsuccessful responses leave the lists unchanged.
        /// </summary>
        private async Task LoadResult()
        {
            try
            {
                var sr = await _timingServiceClient.GetSessionResult(_sessionId, null, false);
                if (sr.Success)
                {
                    var mappedResults = sr.Result
                        .Where(x => x != null)
                        .Select(x => new MappedResult(
                            x.RaceCompetitorId, 
                            x.Number, x.Name, x.Starter, 
                            x.NumberOfLaps, x.RaceTime, 
                            x.BestLaptime, x.BestLapNumber, 
                            !x.Finisher, 
                            x.RaceTime, 
                            x.NumberBgColour, 
                            x.NumberFgColour, 
                            x.ClassGridPosition,
                            x.ClassGridAlignment,
                            GridStatus.None))
                        .ToList();

                    OnMappedResultChanged(mappedResults);
                }
            }
            catch(Exception e)
            {

            }
        }

        /// <summary>
        /// Maps the live result: a competitor is overdue when its threshold is positive and already
        /// passed, e.g. threshold 5:00 with race time 5:10. Seen fills the starter slot, so unseen
        /// competitors also enter the overdue list.
        /// </summary>
        private void OnResultChanged(SessionCurrentResult result)
        {
            try
            {
                var mappedResults = result.Result
                    .Where(x => x != null)
                    .Select(x => new MappedResult(
                        x.RaceCompetitorId,
                        x.CompetitorNumber, x.CompetitorName, x.Seen,
                        x.NumberOfLaps, x.RaceTime,
                        x.BestLaptime, x.BestLapNumber,
                        x.OverdueThreshold > TimeStamp.Zero && x.OverdueThreshold < result.RaceTime,
                        x.LastLapTimestamp,
                        x.NumberBgColour, x.NumberFgColour,
                        x.ClassGridPosition, x.ClassGridAlignment, x.GridStatus)).ToList();

                OnMappedResultChanged(mappedResults);
            }
            catch (Exception e)
            {

            }
        }

        private void OnMappedResultChanged(List<MappedResult> mappedResults)
        {
            // All three consumers read the same mapped list; the best-lap and overdue lists are
            // independent of the map.
            UpdateBestLap(mappedResults);
            UpdateOverdueCompetitors(mappedResults);
            UpdateCompetitorMap(mappedResults);
        }

        private readonly Dictionary<int, MappedResult> _competitorMap;

        /// <summary>
        /// Only adds ids new to the result and removes ids missing from it; entries for ids already
        /// present are not refreshed. Rows of removed ids lose their number colours; rows of added
        /// ids take colours and grid data. Duplicate ids in one result keep the first entry.
        /// </summary>
        private void UpdateCompetitorMap(List<MappedResult> mappedResults)
        {
            var toRemove = new HashSet<int>(_competitorMap.Keys.Except(mappedResults.Select(r => r.RaceCompetitorId)));
            var toAdd = new HashSet<int>(mappedResults.Select(r => r.RaceCompetitorId).Except(_competitorMap.Keys));
            foreach (var remove in toRemove)
            {
                _competitorMap.Remove(remove);
            }

            foreach (var add in mappedResults.Where(r => toAdd.Contains(r.RaceCompetitorId)).ToLookup(x => x.RaceCompetitorId))
            {
                _competitorMap[add.Key] = add.FirstOrDefault();
            }

            foreach (var item in Laps)
            {
                if (toRemove.Contains(item.RaceCompetitorId))
                {
                    item.NumberBgColour = string.Empty;
                    item.NumberFgColour = string.Empty;
                }
                MappedResult mapped;
                if (toAdd.Contains(item.RaceCompetitorId) && _competitorMap.TryGetValue(item.RaceCompetitorId, out mapped))
                {
                    item.NumberBgColour = mapped.NumberBgColour;
                    item.NumberFgColour = mapped.NumberFgColour;
                    item.GridPosition = mapped.ClassGridPosition.GetValueOrDefault();
                    item.GridAlignment = mapped.GridAlignment;
                }
            }
        }

        private void UpdateOverdueCompetitors(IList<MappedResult> result)
        {
            // Non-starters and overdue competitors, most recent last-lap timestamp first.
            var overdue = result.Where(r => r.IsOverdue || !r.Starter).OrderByDescending(r => r.LastLapTimestamp).ToList();
            // Existing view models are trimmed from the end and then updated in place, so bound
            // rows are reused rather than replaced.
            while (OverdueCompetitors.Count > overdue.Count)
            {
                OverdueCompetitors.RemoveAt(OverdueCompetitors.Count - 1);
            }

            for (int i = 0; i < overdue.Count; i++)
            {
                var o = overdue[i];
                if (OverdueCompetitors.Count > i)
                {
                    var vm = OverdueCompetitors[i];
                    vm.RaceCompetitorId = o.RaceCompetitorId;
                    vm.Number = o.Number;
                    vm.Laps = o.NumberOfLaps;
                    vm.Starter = o.Starter;
                    vm.FormattedRaceTime = o.RaceTime.ToString(_precision);
                    vm.NumberBgColour = o.NumberBgColour;
                    vm.NumberFgColour = o.NumberFgColour;
                }
                else
                {
                    OverdueCompetitors.Add(new OverdueCompetitorsViewModel
                    {
                        RaceCompetitorId = o.RaceCompetitorId,
                        Number = o.Number,
                        Laps = o.NumberOfLaps,
                        Starter = o.Starter,
                        FormattedRaceTime = o.RaceTime.ToString(_precision),
                        NumberBgColour = o.NumberBgColour,
                        NumberFgColour = o.NumberFgColour
                    });
                }
            }
        }

        /// <summary>
        /// Takes at most three competitors with a positive best lap, fastest first, and reuses view
        /// models as UpdateOverdueCompetitors does.
        /// </summary>
        private void UpdateBestLap(IList<MappedResult> result)
        {
            var bestLaps = result.Where(r => r.BestLaptime > TimeStamp.Zero).OrderBy(r => r.BestLaptime).Take(3).ToList();
            while (BestLaps.Count > bestLaps.Count)
            {
                BestLaps.RemoveAt(BestLaps.Count - 1);
            }

            for (int i = 0; i < bestLaps.Count; i++)
            {
                var o = bestLaps[i];
                if (BestLaps.Count > i)
                {
                    var vm = BestLaps[i];
                    vm.Number = o.Number;
                    vm.Name = o.Name;
                    vm.LapTime = o.BestLaptime;
                    vm.FormattedLaptime = o.BestLaptime.ToString(_precision);
                    vm.LapNumber = o.BestLapNumber;
                    vm.RaceCompetitorId = o.RaceCompetitorId;
                    vm.NumberBgColour = o.NumberBgColour;
                    vm.NumberFgColour = o.NumberFgColour;
                }
                else
                {
                    // Each entry gets UpdateLapStatusOnRaceCompetitor so that it can have its
                    // competitor's best lap set to Ignored.
                    BestLaps.Add(new BestLaptimeViewModel(UpdateLapStatusOnRaceCompetitor)
                    {
                        Number = o.Number,
                        Name = o.Name,
                        LapTime = o.BestLaptime,
                        FormattedLaptime = o.BestLaptime.ToString(_precision),
                        LapNumber = o.BestLapNumber,
                        RaceCompetitorId = o.RaceCompetitorId,
                        NumberBgColour = o.NumberBgColour,
                        NumberFgColour = o.NumberFgColour
                    });
                }
            }
        }

        /// <summary>
        /// Loads all laps for the session and passes them to UpdateLaps with the highest loaded
        /// sequence, or 0 for none, as the trim limit. Errors are swallowed and leave the rows as
        /// they were.
        /// </summary>
        private async Task LoadLaps()
        {
            try
            {
                var lr = await _timingServiceClient.GetLaps(_sessionId);
                if (lr.Success)
                {
                    // Sector columns follow the sector count: 3 sectors show S1, S2 and S3; 2 show
                    // S1 and S2; 1 shows none.
                    ColWidths.ShowS1 = lr.NumberOfSectors > 1;
                    ColWidths.ShowS2 = lr.NumberOfSectors > 1;
                    ColWidths.ShowS3 = lr.NumberOfSectors > 2;
                    // Reset here; UpdateValues turns it back on when any loaded row has a fallback
                    // time of day.
                    ColWidths.ShowAuxTimeOfDay = false;

                    // add all because they were empty anyway
                    var laps = lr.Laps.ToList();
                    // The list was emptied before loading, so everything is added; the highest
                    // loaded sequence is passed for trimming.
                    UpdateLaps(laps, laps.Select(l => l.Sequence).DefaultIfEmpty(0).Max());
                }
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Has no body; session-event messages cause no change.
        /// </summary>
        private void OnSessionEventsChanged()
        {
        }

        /// <summary>
        /// Merges a batch into Laps, whose rows are ordered by LapSequence with one row per
        /// competitor lap. It positions a cursor at the first row with the batch's lowest sequence,
        /// updates or inserts rows per competitor lap, and drops leftover rows of each sequence. It
        /// then trims the tail past maxSequence, re-marks grid status when a start row changed,
        /// rebuilds the menu, and picks MustShowLap.
        /// </summary>
        private void UpdateLaps(IReadOnlyCollection<LapInfo> changedLaps, int maxSequence)
        {
            // An empty batch returns before trimming, so maxSequence is not applied.
            if (changedLaps.Count == 0)
            {
                return;
            }

            var showOnSectors = _timingSettings.DetailViewState.HasFlag(DetailViewStateInfo.UpdateOnSectorPassings);
            // Unless sector updates are enabled, laps without a complete competitor lap are
            // dropped; the rest are sorted by sequence so the cursor only moves forward.
            var orderedChangesLaps = changedLaps
                .Where(l => showOnSectors || l.CompetitorLaps.Any(c => c.IsComplete))
                .OrderBy(x => x.Sequence)
                .ToList();

            if (orderedChangesLaps.Count == 0)
            {
                return;
            }

            var minSequence = orderedChangesLaps.Select(x => x.Sequence).Take(1).First();

            // handle skipped sequences of final formation laps
            CleanupSkippedSequences(orderedChangesLaps);

            // find insertion point
            var insertionPoint = Laps.Count;
            // Rows with sequences [1, 2, 2, 3, 4] and minSequence 3 move the point from 5 to 3,
            // the first row of sequence 3.
            while (insertionPoint > 0 && Laps[insertionPoint - 1].LapSequence >= minSequence)
            {
                insertionPoint--;
            }

            // More than three changes turn off collection notifications; the finally block turns
            // them back on and sends one Refresh if anything changed, even after an exception.
            var suspend = changedLaps.Count > 3;
            bool isChanged = false;
            try
            {
                if (suspend)
                {
                    Laps.IsNotifying = false;
                }

                // Final formation laps add no rows unless sector updates are shown;
                // CleanupSkippedSequences has already removed their old rows.
                foreach (var lapInfo in orderedChangesLaps.Where(l => showOnSectors || !l.IsFinalFormationLap))
                {
                    int competitorLapIndex = 0;
                    CompetitorLapInfo previousCompetitorLap = null;

                    // competitorLapIndex numbers the rows produced for this sequence from 0.
                    foreach (var cp in lapInfo.CompetitorLaps.Where(l => showOnSectors || (l.IsComplete && !l.IsFinalFormationLap)))
                    {
                        // Set only for the first competitor lap of each sequence, so every later
                        // lap is compared against that first one.
                        if (previousCompetitorLap == null)
                        {
                            previousCompetitorLap = cp;
                        }

                        // On the lead lap when the source has no Transponder flag, the first listed
                        // lap number is 0, the session is not a race, or the lap number equals the
                        // first competitor's lap number.
                        bool isOLL = (cp.Source & LapSource.Transponder) == 0 || previousCompetitorLap.LapNumber == 0 || !_isRace || previousCompetitorLap.LapNumber == cp.LapNumber;

                        if (insertionPoint >= 0 && insertionPoint < Laps.Count)
                        {
                            var item = Laps[insertionPoint];

                            // The row at the cursor is reused when it has the same sequence and
                            // either the same non-zero transponder or the same source; otherwise a
                            // new row is inserted before it.
                            if (item.LapSequence == lapInfo.Sequence &&
                                ((cp.TransponderId != 0 && cp.TransponderId == item.TransponderId) ||
                                 cp.Source == item.Source)
                                )
                            {
                                UpdateValues(item, lapInfo, cp, competitorLapIndex, isOLL);
                            }
                            else
                            {
                                var newItem = new TimingDetailCompetitorLapViewModel();
                                
                                UpdateValues(newItem, lapInfo, cp, competitorLapIndex, isOLL);

                                Laps.Insert(insertionPoint, newItem);
                                isChanged = true;
                            }
                        }
                        else
                        {
                            var itemToAppend = new TimingDetailCompetitorLapViewModel();
                            UpdateValues(itemToAppend, lapInfo, cp, competitorLapIndex, isOLL);

                            Laps.Add(itemToAppend);
                            isChanged = true;
                        }

                        insertionPoint++;
                        competitorLapIndex++;
                    }
                    // Rows left at the cursor with a sequence up to this one are stale: three old
                    // rows of sequence 3 against two new competitor laps leave one, which is
                    // removed here.
                    while (insertionPoint < Laps.Count && Laps[insertionPoint].LapSequence <= lapInfo.Sequence)
                    {
                        Laps.RemoveAt(insertionPoint);
                        isChanged = true;
                    }
                }

                // Looks only at the last row and stops at the first that stays. With maxSequence
                // 10, rows of sequence 11 go; without sector updates an incomplete row of sequence
                // 10 also goes.
                while (Laps.Count > 0 && (Laps[Laps.Count - 1].LapSequence > maxSequence ||
                      (!showOnSectors && (Laps[Laps.Count - 1].LapSequence == maxSequence && !Laps[Laps.Count - 1].IsComplete))))
                {
                    Laps.RemoveAt(Laps.Count - 1);
                    isChanged = true;
                }

                // Grid status is only recalculated when a start row (Valid with lap number 0)
                // is among the changes.
                var lapStatusUnknown = changedLaps.Any(l => l.LapStatus == LapStatus.Valid && l.LapNumber == 0);
                if (lapStatusUnknown)
                {
                    // Grid positions are counted per key, the class code with a split grid or one
                    // shared key otherwise; odd positions count in alreadyMarked and even ones in
                    // alreadyMarkedOnlyFirst, each starting at 1.
                    var alreadyMarked = new Dictionary<string, int>();
                    var alreadyMarkedOnlyFirst = new Dictionary<string, int>();

                    foreach (var lap in Laps)
                    {
                        // The scan stops at the first race row with a lap number above 0, so only
                        // start rows before it are marked.
                        if (lap.Status == LapStatus.Valid)
                        {
                            if (lap.LapNumber == 0)
                            {
                                var key = _splitGrid ? lap.ClassCode : string.Empty;
                                var mds = lap.GridPosition % 2 == 1 ? alreadyMarked : alreadyMarkedOnlyFirst;
                                int pos = mds.TryGetValue(key, out var v) ? v : 1;

                                mds[key] = pos + 1;
                                // last if every grid is marked or if this is not the first marked for grid
                                // see expression with alreadyMarked != mds
                                lap.GridStatus = SessionCurrentResult.CalculateGridStatus((int)Math.Ceiling((double)lap.GridPosition / 2), pos, alreadyMarked != mds, !alreadyMarked.ContainsKey(key));
                            }
                            else if (lap.LapNumber > 0)
                            {
                                break;
                            }
                        }
                    }
                }

                // Rows under the selection may have changed status or completion, which the menu
                // depends on.
                SetContextItems();

            }
            finally
            {
                if (suspend)
                {
                    Laps.IsNotifying = true;
                    if (isChanged)
                    {
                        Laps.Refresh();
                    }

                }

            }

            // Runs after notifications are back on, so MustShowLap refers to rows the view already
            // holds.
            SetTopLap();
        }

        /// <summary>
        /// Removes, from the start of Laps up to the highest final-formation sequence in the batch,
        /// every row whose sequence is a final-formation sequence. With sequences {4, 5} and rows
        /// [3, 4, 4, 5, 6], the rows 4, 4 and 5 go and the scan stops at 6.
        /// </summary>
        private void CleanupSkippedSequences(List<LapInfo> orderedChangesLaps)
        {
            // handle skipped sequences of final formation laps
            var finalFormationLaps = new HashSet<int>(orderedChangesLaps
                .Where(l => l.IsFinalFormationLap)
                .Select(l => l.Sequence)
                );

            if (finalFormationLaps.Count == 0)
            {
                return;
            }

            int i = 0;
            var maxFinalFormationSeq = finalFormationLaps.Max(x => x);
            while (i < Laps.Count && Laps[i].LapSequence <= maxFinalFormationSeq)
            {
                if (finalFormationLaps.Contains(Laps[i].LapSequence))
                {
                    Laps.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }
        }

        /// <summary>
        /// The chosen row is what ShouldScroll compares against when new rows arrive.
        /// </summary>
        private void SetTopLap()
        {
            TimingDetailCompetitorLapViewModel top = null;
            // Searches from the newest row upwards for the latest complete row with a positive raw
            // timestamp that is on the lead lap or not a Valid lap. Index 0 is never picked,
            // and MustShowLap becomes null when nothing qualifies.
            for (int i = Laps.Count - 1; i > 0 && top == null; i--)
            {
                var l = Laps[i];
                if (l.OnLeadLap || l.Status != LapStatus.Valid)
                {
                    if (l.IsComplete && l.PrimaryRawTimestamp > RawTimeStamp.Zero)
                    {
                        top = l;
                    }
                }
            }

            MustShowLap = top;
        }

        /// <summary>
        /// Copies one sequence-level LapInfo and one CompetitorLapInfo into a row, takes number
        /// colours and grid data from the competitor map, widens the aux columns when needed, and
        /// raises low-battery and double-lap alerts.
        /// </summary>
        private void UpdateValues(TimingDetailCompetitorLapViewModel vm, LapInfo l, CompetitorLapInfo cl, int competitorLapIndex, bool onLeadLap)
        {
            var found = _competitorMap.TryGetValue(cl.RaceCompetitorId, out var mappedResult);

            vm.LapSequence = l.Sequence;
            vm.CompetitorLapIndex = competitorLapIndex;
            vm.LapStatus = l.LapStatus;
            vm.LapNumber = l.LapNumber;
            // Heading comes from the sequence-level status and number, not from the competitor
            // lap.
            vm.LapHeading = FormatHeading(l.LapStatus, l.LapNumber);

            // row styles
            vm.ShowGrid = _isRace && found &&
                cl.PitStatus != LapPitStatus.EnterPitLane &&
                cl.PitStatus != LapPitStatus.LeavePitLane &&
                (l.LapStatus == LapStatus.Regular ||
                 (l.LapStatus == LapStatus.Valid && l.LapNumber == 0)
                );

            vm.GridPosition = mappedResult.ClassGridPosition ?? 0;
            vm.GridAlignment = mappedResult.GridAlignment;

            vm.EventCompetitorId = cl.EventCompetitorId;
            vm.RaceCompetitorId = cl.RaceCompetitorId;
            vm.CompetitorNumber = cl.CompetitorNumber;
            vm.CompetitorName = cl.CompetitorName;
            vm.ClassCode = cl.ClassCode;
            vm.KartNumber = cl.KartNumber;
            vm.KartId = cl.KartId;
            // A competitor lap of Unknown status takes the sequence's status.
            vm.Status = cl.Status == LapStatus.Unknown ? l.LapStatus : cl.Status;
            vm.Source = cl.Source;
            vm.PassingId = cl.LapPassingId;
            vm.AuxInputId = cl.AuxInputId;
            // A negative lap number is shown by its magnitude, as FormatHeading does for formation
            // laps.
            vm.Laps = Math.Abs(cl.LapNumber);
            vm.OnLeadLap = onLeadLap;

            vm.IsComplete = cl.IsComplete;
            vm.LapTime = cl.LapTime;
            // A zero lap time is shown as empty.
            vm.FormattedLapTime = cl.LapTime != TimeStamp.Zero ? cl.LapTime.ToString(_precision) : string.Empty;


            // Incomplete rows show the estimated race time; a null or negative value formats as
            // empty.
            var raceTime = cl.IsComplete ? cl.RaceTime : cl.EstimatedRaceTime;
            vm.RaceTime = raceTime;
            vm.FormattedRaceTime = raceTime >= TimeStamp.Zero ? raceTime.Value.ToString(_precision) : string.Empty;

            vm.PrimaryTimestamp = cl.PrimaryTimestamp;
            vm.PrimaryRawTimestamp = cl.PrimaryRawTimestamp;

            vm.DidFallback = cl.DidFallback;

            vm.FallbackTimestamp = cl.FallbackTimestamp;
            vm.FallbackRawTimestamp = cl.FallbackRawTimestamp;
            vm.FormattedFallbackLaptime = cl.FallbackLaptime > TimeStamp.Zero ? cl.FallbackLaptime.Value.ToString(_precision) : string.Empty;

            // Each missing split becomes an empty string, keeping sector columns aligned.
            vm.SectorTimes = cl.Splits.Select(s => s == null ? string.Empty : s.Value.ToString(_precision)).ToArray();

            vm.Hits = cl.Hits;
            vm.Signal = cl.Signal;
            vm.LowTxSignal = cl.LowTxSignal;

            vm.PitStatus = cl.PitStatus;
            vm.TransponderId = cl.TransponderId;
            vm.IsUnassigned = cl.IsUnassigned;

            vm.LowBattery = cl.LowBattery;
            vm.ChequeredFlag = cl.ChequeredFlag;
            vm.IsYellowFlag = cl.IsYellowFlag;

            vm.PossibleMissedLap = cl.IsPossibleMissedLap ? "Y" : "";
            vm.PossibleDoubleLap = cl.PossibleDoubleLap;
            vm.LapTimeDisallowed = cl.LapTimeDisallowed;

            vm.AuxFlags = new AuxFlags(cl.AuxFlags);

            if (found)
            {
                vm.NumberBgColour = mappedResult.NumberBgColour;
                vm.NumberFgColour = mappedResult.NumberFgColour;
            }
            else
            {
                vm.NumberBgColour = string.Empty;
                vm.NumberFgColour = string.Empty;
            }

            // Once a row has a value these columns stay visible; only ShowAuxTimeOfDay is reset,
            // in LoadLaps.
            this.ColWidths.ShowAuxTimeOfDay = this.ColWidths.ShowAuxTimeOfDay || !string.IsNullOrWhiteSpace(vm.FormattedFallbackTimestamp);

            this.ColWidths.ShowAuxLaptime = this.ColWidths.ShowAuxLaptime || !string.IsNullOrWhiteSpace(vm.FormattedFallbackLaptime);


            // One low-battery alert per race competitor; alerts are only added here, never
            // removed.
            if (cl.RaceCompetitorId > 0 && cl.LowBattery && !Alerts.Any(a => a.RaceCompetitorId == cl.RaceCompetitorId && a.Type == AlertType.LowBattery))
            {
                var alert = new AlertViewModel
                {
                    RaceCompetitorId = cl.RaceCompetitorId,
                    Type = AlertType.LowBattery,
                    CompetitorNumber = cl.CompetitorNumber,
                    Text = "Low transponder battery",
                };
                if (found)
                {
                    alert.NumberBgColour = mappedResult.NumberBgColour;
                    alert.NumberFgColour = mappedResult.NumberFgColour;
                }

                // With an empty list, Insert at 0 and Add give the same result; new alerts go to
                // the end.
                if (Alerts.Count > 0)
                {
                    Alerts.Add(alert);
                }
                else
                {
                    Alerts.Insert(0, alert);
                }
            }

            // One double-lap alert per race competitor and lap number.
            if (cl.RaceCompetitorId > 0 && cl.PossibleDoubleLap && !Alerts.Any(a => a.RaceCompetitorId == cl.RaceCompetitorId && a.Type == AlertType.PossibleDoubleLap && a.LapNumber == cl.LapNumber))
            {
                var alert = new AlertViewModel
                {
                    RaceCompetitorId = cl.RaceCompetitorId,
                    Type = AlertType.PossibleDoubleLap,
                    CompetitorNumber = cl.CompetitorNumber,
                    LapNumber = cl.LapNumber,
                    Text = string.Format("Double lap (L{0})", l.LapNumber),
                };
                if (found)
                {
                    alert.NumberBgColour = mappedResult.NumberBgColour;
                    alert.NumberFgColour = mappedResult.NumberFgColour;
                }

                if (Alerts.Count > 0)
                {
                    Alerts.Add(alert);
                }
                else
                {
                    Alerts.Insert(0, alert);
                }
            }
        }

        /// <summary>
        /// Valid 5 gives "Lap 5", Valid 0 gives "START", Regular -2 gives "Formation 2"; statuses
        /// not listed give an empty heading.
        /// </summary>
        private string FormatHeading(LapStatus status, int lapNumber)
        {
            switch (status)
            {
                case LapStatus.Valid:
                case LapStatus.SlowDown:
                    // A Valid or SlowDown lap with number 0 is the start.
                    return lapNumber != 0 ? string.Format("Lap {0}", lapNumber) : "START";
                case LapStatus.RedFlag:
                case LapStatus.RedFlagStart:
                    return "Red flag";
                case LapStatus.Regular:
                    return string.Format("Formation {0}", Math.Abs(lapNumber));
                default:
                    return string.Empty;

            }
        }

        private void SetAsFirstLap(long lapPassingId)
        {
            // The returned value, if any, is not awaited or checked.
            _timingServiceClient.SetFirstLap(_sessionId, lapPassingId);
        }

        private void SetAsFirstFinisher(long lapPassingId)
        {
            _timingServiceClient.SetFirstFinisher(_sessionId, lapPassingId);
        }

        /// <summary>
        /// Sends only the passing ids of the pairs; exceptions are swallowed, so a failed call
        /// leaves no trace here.
        /// </summary>
        private async Task SetLapStatus(IEnumerable<Tuple<int, long>> laps, LapStatus newStatus)
        {
            try
            {
                await _timingServiceClient.UpdateMultipleLapStates(_sessionId, laps.Select(x => x.Item2).ToArray(), newStatus);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Like the bulk status call, only passing ids are sent and errors are dropped.
        /// </summary>
        private async Task DisallowLapTimes(IEnumerable<Tuple<int, long>> laps)
        {
            try
            {
                await _timingServiceClient.DisallowLapTimes(_sessionId, laps.Select(x => x.Item2).ToArray());
            }
            catch (Exception e)
            {

            }
        }

        private async Task AllowLapTimes(IEnumerable<Tuple<int, long>> laps)
        {
            try
            {
                await _timingServiceClient.AllowLapTimes(_sessionId, laps.Select(x => x.Item2).ToArray());
            }
            catch (Exception e)
            {

            }
        }


        /// <summary>
        /// Adds a passing without a competitor 100 raw units before the selected row's primary raw
        /// timestamp, so it lands just ahead of that row.
        /// </summary>
        private async Task InsertManualLap(TimingDetailCompetitorLapViewModel selectedLap)
        {
            try
            {
                var timestamp = selectedLap.PrimaryRawTimestamp;
                timestamp = timestamp.Add(-100);
                await _timingServiceClient.AddManualPassing(_sessionId, default(int?), timestamp);
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Finds the first race row of the competitor whose lap time and lap count match the best
        /// lap, and sets that passing to Ignored; newStatus is not passed on. No match does
        /// nothing.
        /// </summary>
        private async Task UpdateLapStatusOnRaceCompetitor(int raceCompetitorId, TimeStamp bestLaptime, int bestLapNumber, LapStatus newStatus)
        {
            var lapToEdit = Laps.FirstOrDefault(cl =>
                cl.LapStatus == LapStatus.Valid &&
                cl.RaceCompetitorId == raceCompetitorId &&
                cl.LapTime == bestLaptime &&
                cl.Laps == bestLapNumber);

            if (lapToEdit != null)
            {
                await SetLapStatus(raceCompetitorId, lapToEdit.PassingId, LapStatus.Ignored);
            }
        }

        /// <summary>
        /// Per-passing status update with the race competitor id; errors are swallowed.
        /// </summary>
        private async Task SetLapStatus(int raceCompetitorId, long lapPassingId, LapStatus newStatus)
        {
            try
            {
                await _timingServiceClient.UpdatePassingStatus(_sessionId, raceCompetitorId, lapPassingId, newStatus);
                return;
            }
            catch (Exception e)
            {

            }
        }

        /// <summary>
        /// Unassigned rows are assigned by the first matching source flag: transponder, then
        /// fallback timing, then a pure photocell source. Assigned photocell rows with a fallback
        /// timestamp open the competitor editor only with positive ids; any other row opens it only
        /// in the current session.
        /// </summary>
        public void EditCompetitorLap(TimingDetailCompetitorLapViewModel vm)
        {
            if (vm.IsUnassigned)
            {
                // Source is a flag set, so a row with both transponder and fallback flags takes
                // the transponder path.
                if ((vm.Source & LapSource.Transponder) != 0)
                {
                    _assignCompetitor(vm.TransponderId);
                }
                else if ((vm.Source & LapSource.FallbackTiming) != 0)
                {
                    _assignLap(vm.PassingId, vm.PrimaryTimestamp ?? TimeStamp.Zero, vm.RaceTime, vm.Source);
                }
                else if (vm.Source == LapSource.Photocell)
                {
                    // A pure photocell row is assigned only when photocell is the primary source
                    // or a fallback raw timestamp exists, and only for no aux flags or manual
                    // ones.
                    if (_primaryTimingSource == TimingSource.Photocell || vm.FallbackRawTimestamp != null)
                    {
                        if (vm.AuxFlags.IsNone || vm.AuxFlags.IsManual)
                        {
                            // The primary raw timestamp is used when photocell is primary;
                            // otherwise the fallback raw timestamp, which the check above has made
                            // non-null.
                            _assignPhotocellPassing(vm.AuxInputId, _primaryTimingSource == TimingSource.Photocell ? vm.PrimaryRawTimestamp : vm.FallbackRawTimestamp.Value, vm.RaceTime);
                        }
                    }
                }
            }
            else if (vm.Source == LapSource.Photocell && vm.FallbackTimestamp != null)
            {
                if (vm.EventCompetitorId > 0 && vm.RaceCompetitorId > 0)
                {
                    _editLiveCompetitor(vm.EventCompetitorId, vm.RaceCompetitorId, vm.ClassCode, vm.CompetitorNumber, vm.CompetitorName, vm.KartNumber, vm.KartId, default);
                }
            }
            else if (IsCurrentSession)
            {
                _editLiveCompetitor(vm.EventCompetitorId, vm.RaceCompetitorId, vm.ClassCode, vm.CompetitorNumber, vm.CompetitorName, vm.KartNumber, vm.KartId, default);
            }
        }

        /// <summary>
        /// Auto-scroll is paused so rows do not move under the drag; Dropped, DragCancelled and the
        /// error handler resume it.
        /// </summary>
        public void StartDrag(IDragInfo dragInfo)
        {
            GongSolutions.Wpf.DragDrop.DragDrop.DefaultDragHandler.StartDrag(dragInfo);
            SuspendAutoScroll = true;
        }

        /// <summary>
        /// Only rows carrying the fallback-timing flag can be dragged.
        /// </summary>
        public bool CanStartDrag(IDragInfo dragInfo)
        {
            return dragInfo.SourceItem is TimingDetailCompetitorLapViewModel l && (l.Source & LapSource.FallbackTiming) != 0;
        }
        public void Dropped(IDropInfo dropInfo)
        {
            SuspendAutoScroll = false;
        }

        public void DragCancelled()
        {
            SuspendAutoScroll = false;
        }

        /// <summary>
        /// Resumes auto-scroll after a drag error so the list does not stay frozen.
        /// </summary>
        public bool TryCatchOccurredException(Exception exception)
        {
            _logger.Error("Darg error occurred", exception);
            SuspendAutoScroll = false;
            return true;
        }

        public void DragOver(IDropInfo dropInfo)
        {
            // Highlights only when both the target and the dragged data are lap rows; other drags
            // keep their default effects.
            if (dropInfo.TargetItem is TimingDetailCompetitorLapViewModel dropTarget && dropInfo.Data is TimingDetailCompetitorLapViewModel dragSource)
            {
                dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                dropInfo.Effects = DragDropEffects.Move;
            }
        }

        /// <summary>
        /// Computes a new raw timestamp from the drop place and sends it for the dragged passing.
        /// Dropping after the last row gives that row's timestamp; dropping before a row gives the
        /// midpoint with the nearest different row above, e.g. 1000 and 1400 give 1200, or the
        /// target minus 100 when that is not possible. Targets without a positive timestamp cause
        /// no update.
        /// </summary>
        public async void Drop(IDropInfo dropInfo)
        {
            if (dropInfo.Data is TimingDetailCompetitorLapViewModel dragSource && dropInfo.TargetCollection == Laps)
            {
                var dropTarget = dropInfo.TargetItem as TimingDetailCompetitorLapViewModel;
                if (dropTarget == dragSource)
                {
                    return;
                }

                var insertPosition = InsertPositionInfo.Before;
                // A drop past the end with no target row counts as after the last row.
                if (dropTarget == null && dropInfo.InsertIndex >= Laps.Count)
                {
                    dropTarget = Laps.LastOrDefault();
                    insertPosition = InsertPositionInfo.After;
                }

                if (dropTarget == null)
                {
                    return;
                }

                RawTimeStamp? rawTimestamp = null;
                if (insertPosition == InsertPositionInfo.After)
                {
                    rawTimestamp = dropTarget.PrimaryRawTimestamp;
                }
                else
                {
                    var insertIndex = dropInfo.InsertIndex;
                    var tt = dropTarget.PrimaryRawTimestamp;
                    if (tt > RawTimeStamp.Zero)
                    {
                        // An insert index of 1 or less has no usable row above, so the 100-unit
                        // offset is used.
                        if (insertIndex > 1)
                        {
                            int prevIndex = insertIndex - 1;
                            // Skips rows that are the target itself, by reference, so the midpoint
                            // uses a different row.
                            while (prevIndex > 0 && dropTarget == Laps[prevIndex])
                            {
                                prevIndex--;
                            }

                            var pt = Laps[prevIndex].PrimaryRawTimestamp;

                            if (pt > RawTimeStamp.Zero)
                            {
                                rawTimestamp = pt + (tt - pt) / 2;
                            }
                        }

                        if (rawTimestamp == null || insertIndex < 1)
                        {
                            rawTimestamp = tt - new RawTimeStamp(100);
                        }
                    }
                }

                if (rawTimestamp == null)
                {
                    return;
                }

                try
                {
                    // Errors are swallowed; the list changes only if the service sends a new lap
                    // batch.
                    await _timingServiceClient.UpdateManualPassingTimestamp(_sessionId, dragSource.RaceCompetitorId, dragSource.PassingId, rawTimestamp.Value);
                }
                catch (Exception e)
                {

                }
            }
        }

        /// <summary>
        /// Releases nothing; subscriptions are disposed in OnDeactivate instead.
        /// </summary>
        public void Dispose()
        {

        }


    }
}
