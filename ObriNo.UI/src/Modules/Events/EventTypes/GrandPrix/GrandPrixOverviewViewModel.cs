/*
 * Runs a Grand Prix event's overview screen. It loads the event, its karts or transponder map, its
 * sessions and its points leaderboard from the timing service client, then shows three lists side
 * by side: the running session's live result, the next session's grid and the latest finished
 * session's result. OnActivate subscribes to the client's notification streams on the dispatcher.
 * Each notification either patches matching rows in place or calls LoadSessions, which lets
 * RefreshPanels pick the previous and next sessions again and reload their lists. Kart or
 * transponder allocations on each competitor row are reconciled by UpdateCompetitorKarts, which
 * server data, typed kart numbers and drag-and-drop all pass through. ShowKarts and ShowTxMap, set
 * while OnInitialize loads the event and karts, choose which allocation mode applies, and
 * OnDeactivate disposes what OnActivate subscribed.
 */
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.CommonViews;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.CommonViews.TimingScreens;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNo.UI.Modules.Events.EventTypes.GrandPrix.Flyouts;
using ObriNo.UI.Modules.Events.Templates;
using ObriNo.UI.Modules.Timing;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using GongSolutions.Wpf.DragDrop;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;

namespace ObriNo.UI.Modules.Events.EventTypes.GrandPrix
{
    /// <summary>
    /// Screen for one Grand Prix event that is also the drag source and drop target for karts,
    /// mapped transponders and competitor rows.
    /// </summary>
    public class GrandPrixOverviewViewModel : ScreenEx, IDropTarget, IDragSource
    {
        #region [ Dependencies ]

        /// <summary>
        /// Every notification subscription observes on this scheduler, so handlers that touch the
        /// bound collections run on the dispatcher.
        /// </summary>
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly IEditLeaderboardFlyoutViewModel _editLeaderboardFlyout;
        private readonly IEditLiveCompetitorFlyoutViewModel _editLiveCompetitorFlyoutViewModel;
        private readonly IEditTransponderMapFlyoutViewModel _editTransponderMapFlyoutViewModel;
        /// <summary>
        /// Event whose sessions and leaderboard are loaded; notifications that carry another
        /// EventId are filtered out in OnActivate.
        /// </summary>
        private readonly int _eventId;
        /// <summary>
        /// The three flyouts, registered with the messenger on activation and unregistered on
        /// deactivation.
        /// </summary>
        private readonly List<IFlyoutBaseViewModel> _flyoutViewModels;
        /// <summary>
        /// Karts offered in kart mode, bound through KartsView; their Allocated flag is recomputed
        /// from the current result.
        /// </summary>
        private readonly IObservableCollection<KartViewModel> _karts;
        /// <summary>
        /// One entry per kart number in transponder-map mode, bound through MappedTranspondersView
        /// and kept in step by OnTransponderMapUpdated.
        /// </summary>
        private readonly IObservableCollection<MappedTransponderViewModel> _mappedTransponders;
        private readonly IMessenger _messenger;
        private readonly ILogger _logger;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly ITimingSettings _timingSettings;

        #endregion //[ Dependencies ]

        #region [ Data-Members ]

        /// <summary>
        /// When true, the karts or transponders of the current result are copied onto the next grid
        /// by position.
        /// </summary>
        private bool _copyKartAssignment;
        /// <summary>
        /// Session being timed for this event; null when nothing is timed or when the running
        /// session belongs to another event.
        /// </summary>
        private SessionInfo _currentSession;
        private string _currentSessionName;
        private EventInfo _event;
        /// <summary>
        /// First not-started session by SessionNumber, chosen in RefreshPanels; grid drops,
        /// auto-assignment, timing and grid printing need it.
        /// </summary>
        private SessionInfo _nextSession;
        private string _nextSessionName;
        /// <summary>
        /// Latest-started finished or result-confirmed session other than the current one; its
        /// result fills PreviousSessionResult.
        /// </summary>
        private SessionInfo _previousSession;
        private string _previousSessionName;
        private ItemViewModel _selectedCompetitorSortOrder;
        /// <summary>
        /// Sessions from the last successful GetEventSessions call; RefreshPanels picks panels from
        /// it, and SessionStateChanged notifications are matched against it.
        /// </summary>
        private SessionInfo[] _sessions;
        private bool _showKarts;
        /// <summary>
        /// Last state pushed by TimingStateChanged; it stays null until one arrives, and
        /// CanTimeSession accepts null.
        /// </summary>
        private TimingState? _timingState;
        private bool _showTxMap;
        /// <summary>
        /// Filled in OnActivate, then disposed and cleared in OnDeactivate, so a later activation
        /// does not subscribe a second time.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        #endregion //[ Data-Members ]

        #region [ Ctors ]

        /// <summary>
        /// Only stores dependencies and builds the bound collections; no data is fetched until
        /// OnInitialize and OnActivate.
        /// </summary>
        public GrandPrixOverviewViewModel(
            ITimingServiceClient timingServiceClient,
            IDispatcherScheduler dispatcherScheduler,
            IEditLiveCompetitorFlyoutViewModel editLiveLiveCompetitorFlyoutViewModel,
            IMessenger messenger,
            ILogger logger,
            int eventId,
            ITimingSettings timingSettings,
            IEditTransponderMapFlyoutViewModel editTransponderMapFlyoutViewModel,
            IEditLeaderboardFlyoutViewModel editLeaderboardFlyout,
            PassingOrderStatusViewModel passingOrderStatusViewModel)
        {
            _timingServiceClient = timingServiceClient;
            _eventId = eventId;
            _timingSettings = timingSettings;
            _editTransponderMapFlyoutViewModel = editTransponderMapFlyoutViewModel;
            _editLeaderboardFlyout = editLeaderboardFlyout;
            _messenger = messenger;
            _logger = logger;
            _editLiveCompetitorFlyoutViewModel = editLiveLiveCompetitorFlyoutViewModel;
            _dispatcherScheduler = dispatcherScheduler;

            // The bound lists are created once here and later only cleared and refilled, so the
            // view keeps binding to the same instances.
            CurrentSessionResult = new BindableCollection<CompetitorResultViewModel>();
            NextSessionGrid = new BindableCollection<CompetitorResultViewModel>();
            PreviousSessionResult = new BindableCollection<CompetitorResultViewModel>();
            // The two sort choices offered to the view, told apart by Id 1 and Id 2.
            CompetitorSortOrders = new BindableCollection<ItemViewModel>(new[]
                                                                             {
                                                                                 new ItemViewModel { Id = 1, Name = "Points" },
                                                                                 new ItemViewModel { Id = 2, Name = "Name" }
                                                                             });
            Leaderboard = new BindableCollection<CompetitorPointsViewModel>();
            _karts = new BindableCollection<KartViewModel>();
            // Karts are grouped by AllocatedState and ordered by KartListSort, so after Allocated
            // changes, KartsView.Refresh is what moves a kart between groups.
            KartsView = (ListCollectionView)CollectionViewSource.GetDefaultView(_karts);
            KartsView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(KartViewModel.AllocatedState)));
            KartsView.CustomSort = new KartListSort();
            _mappedTransponders = new BindableCollection<MappedTransponderViewModel>();
            // Transponder entries are grouped and sorted the same way; OnTransponderMapUpdated
            // edits them through EditItem and CommitEdit so they regroup without a refresh.
            MappedTranspondersView = (ListCollectionView)CollectionViewSource.GetDefaultView(_mappedTransponders);
            MappedTranspondersView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(MappedTransponderViewModel.AllocatedState)));
            MappedTranspondersView.CustomSort = new MappedTransponderListSort();
            PassingOrderStatus = passingOrderStatusViewModel;
            // ConductWith ties the passing-order status screen's activation and deactivation to
            // this screen's.
            PassingOrderStatus.ConductWith(this);
            // Collected so OnActivate and OnDeactivate can register and unregister all three
            // flyouts in one pass.
            _flyoutViewModels = new List<IFlyoutBaseViewModel> { _editLiveCompetitorFlyoutViewModel, _editTransponderMapFlyoutViewModel, _editLeaderboardFlyout };
        }

        #endregion //[ Ctors ]

        #region [ Bindable Properties ]

        public ListCollectionView KartsView { get; }
        public ListCollectionView MappedTranspondersView { get; }

        public IObservableCollection<ItemViewModel> CompetitorSortOrders { get; }

        public ItemViewModel SelectedCompetitorSortOrder
        {
            get { return _selectedCompetitorSortOrder; }
            set { Set(ref _selectedCompetitorSortOrder, value); }
        }


        public string CurrentSessionName
        {
            get { return _currentSessionName; }
            set { Set(ref _currentSessionName, value); }
        }

        public IObservableCollection<CompetitorResultViewModel> CurrentSessionResult { get; }

        public string NextSessionName
        {
            get { return _nextSessionName; }
            set { Set(ref _nextSessionName, value); }
        }

        public IObservableCollection<CompetitorResultViewModel> NextSessionGrid { get; }

        /// <summary>
        /// Setting this starts a copy pass in whichever mode applies; the copy methods check
        /// CopyKartAssignment themselves, so clearing it sends nothing.
        /// </summary>
        public bool CopyKartAssignment
        {
            get { return _copyKartAssignment; }
            set
            {
                Set(ref _copyKartAssignment, value);

                // Kart mode passes the first kart id of each current-result row, ordered by grid
                // position, with 0 for a row with no kart; transponder mode passes the rows' kart
                // numbers.
                if (ShowKarts)
                {
                    // The copy task is not awaited; it is handed to NotAwaited with the logger and
                    // property name, and the setter returns at once.
                    AssignKartsBasedOnLastSession(
                        CurrentSessionResult.OrderBy(x => x.GridPosition).Select(x => x.Karts.FirstOrDefault()).Select(k => k?.KartId ?? 0).ToList()
                        ).NotAwaited(_logger, nameof(CopyKartAssignment));
                }
                else
                {
                    AssignTxBasedOnLastSession(
                        CurrentSessionResult.OrderBy(x => x.GridPosition).Select(x => x.KartNumber).ToList()
                    ).NotAwaited(_logger, nameof(CopyKartAssignment));
                }
            }
        }

        public string PreviousSessionName
        {
            get { return _previousSessionName; }
            set { Set(ref _previousSessionName, value); }
        }

        public IObservableCollection<CompetitorResultViewModel> PreviousSessionResult { get; }

        public IObservableCollection<CompetitorPointsViewModel> Leaderboard { get; }

        public PassingOrderStatusViewModel PassingOrderStatus { get; }

        /// <summary>
        /// Also raises ShowKartNumber, which is derived from this property and ShowTxMap.
        /// </summary>
        public bool ShowKarts
        {
            get { return _showKarts; }
            set
            {
                Set(ref _showKarts, value);
                NotifyOfPropertyChange(nameof(ShowKartNumber));
            }
        }

        /// <summary>
        /// Raises both derived properties, ShowKartNumber and ShowUpdateTxMap.
        /// </summary>
        public bool ShowTxMap
        {
            get { return _showTxMap; }
            set
            {
                Set(ref _showTxMap, value);
                NotifyOfPropertyChange(nameof(ShowKartNumber));
                NotifyOfPropertyChange(nameof(ShowUpdateTxMap));
            }
        }

        /// <summary>
        /// The kart number column shows in either allocation mode.
        /// </summary>
        public bool ShowKartNumber => ShowTxMap || ShowKarts;

        public bool ShowUpdateTxMap => ShowTxMap;

        /// <summary>
        /// Timing is possible only when a next session exists and either no timing state has
        /// arrived yet or the state is one of those listed; for example, Formation allows it, while
        /// a state not on the list blocks it.
        /// </summary>
        public bool CanTimeSession => _nextSession != null
                              && (!_timingState.HasValue
                                  || _timingState == TimingState.NotSet
                                  || _timingState == TimingState.Formation
                                  || _timingState == TimingState.FalseStart
                                  || _timingState == TimingState.Ended
                                  || _timingState == TimingState.ChequeredFlag
                                  || _timingState == TimingState.RedFlagFalseStart);

        /// <summary>
        /// The overlay shows whenever no session of this event is being timed.
        /// </summary>
        public bool ShowNotTimingOverlay => _currentSession == null;

        #endregion //[ Bindable Properties ]

        #region [ Drag-Drop ]

        public void StartDrag(IDragInfo dragInfo)
        {
            GongSolutions.Wpf.DragDrop.DragDrop.DefaultDragHandler.StartDrag(dragInfo);
        }

        /// <summary>
        /// Karts and competitor rows can always be dragged. A mapped transponder can be dragged
        /// only when its transponder id is positive and it is not allocated. Anything else is
        /// refused.
        /// </summary>
        public bool CanStartDrag(IDragInfo dragInfo)
        {
            if (dragInfo.SourceItem is KartViewModel)
            {
                return true;
            }

            if (dragInfo.SourceItem is MappedTransponderViewModel)
            {
                return dragInfo.SourceItem != null && ((MappedTransponderViewModel)dragInfo.SourceItem).TransponderId > 0 &&
                       !((MappedTransponderViewModel)dragInfo.SourceItem).Allocated;
            }

            if (dragInfo.SourceItem is CompetitorResultViewModel)
            {
                return true;
            }

            return false;
        }

        public void Dropped(IDropInfo dropInfo)
        {
        }

        public void DragCancelled()
        {
        }


        public bool TryCatchOccurredException(Exception exception)
        {
            return true;
        }

        /// <summary>
        /// Sets the highlight and the Move effect only when a drop would be accepted; each early
        /// return leaves them unset. Only competitor rows in the next grid or the current result
        /// are considered as targets.
        /// </summary>
        public void DragOver(IDropInfo dropInfo)
        {
            if (dropInfo.TargetCollection == NextSessionGrid || dropInfo.TargetCollection == CurrentSessionResult)
            {
                var collection = dropInfo.TargetCollection as IEnumerable<CompetitorResultViewModel>;
                if (!(dropInfo.TargetItem is CompetitorResultViewModel target))
                {
                    return;
                }

                var data = dropInfo.Data;
                if (data is KartViewModel kart)
                {
                    // A kart already held by any row of the target list is rejected; for example,
                    // kart 12 on the third grid row cannot also be dropped on the fifth.
                    if (collection.Any(x => x.Karts.Any(k => k.KartId == kart.KartId)))
                    {
                        return;
                    }
                    dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                    dropInfo.Effects = DragDropEffects.Move;
                }
                else if (dropInfo.Data is MappedTransponderViewModel tx)
                {
                    // A transponder drop needs a free entry with a positive id and a target row
                    // that is not a kart competitor.
                    if (tx.Allocated || tx.TransponderId <= 0 || target == null || target.IsKartCompetitor)
                    {
                        return;
                    }

                    dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                    dropInfo.Effects = DragDropEffects.Move;
                }
                else if (dropInfo.TargetCollection.OfType<CompetitorResultViewModel>().Contains(dropInfo.Data))
                {
                    var comp = dropInfo.Data as CompetitorResultViewModel;
                    if (comp != null && comp != target)
                    {
                        dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                        dropInfo.Effects = DragDropEffects.Move;
                    }
                }
            }
        }

        /// <summary>
        /// The interface method returns void, so this is async void; the UI drop finishes before
        /// the awaited service calls complete, and their exceptions are not caught here.
        /// </summary>
        public async void Drop(IDropInfo dropInfo)
        {
            // A drop onto a list is ignored while that list's session is null.
            if (
                (dropInfo.TargetCollection == NextSessionGrid && _nextSession != null)
                ||
                (dropInfo.TargetCollection == CurrentSessionResult && _currentSession != null)
                )
            {
                // Grid drops act on the next session; current-result drops act on the running one.
                var targetSessionInfo = dropInfo.TargetCollection == NextSessionGrid ? _nextSession : _currentSession;
                if (!(dropInfo.TargetItem is CompetitorResultViewModel competitor))
                {
                    return;
                }

                if (dropInfo.Data is KartViewModel kart)
                {
                    // The row shows the kart before the service call is made, and the success flag
                    // from AssignKart is not checked.
                    UpdateCompetitorKarts(targetSessionInfo.SessionId, competitor, new[]
                    {
                            new KartSummaryInfo{KartId =  kart.KartId, Number = kart.Number, Name = kart.Name}
                        });

                    await AssignKart(targetSessionInfo.SessionId, competitor.RaceCompetitorId, kart.KartId);
                }
                else if (dropInfo.Data is MappedTransponderViewModel mtvm)
                {
                    if (competitor != null && !mtvm.Allocated && mtvm.TransponderId > 0 && !competitor.IsKartCompetitor)
                    {
                        // Here the service call comes first, and the row is then updated with the
                        // mapped number as both number and name.
                        await AllocateTxMappedKart(targetSessionInfo.SessionId, competitor.RaceCompetitorId, mtvm.Number);

                        UpdateCompetitorKarts(targetSessionInfo.SessionId, competitor, new[]
                        {
                            new KartSummaryInfo() {Number = mtvm.Number, Name = mtvm.Number}
                        });
                    }
                }
                else if (dropInfo.Data is CompetitorResultViewModel tg)
                {
                    // Reorders by inserting the dragged competitor before the target. The grid is
                    // not rebuilt here; the SessionGridChanged subscription is what reloads it.
                    if (tg != competitor)
                    {
                        await _timingServiceClient.UpdateGridPosition(targetSessionInfo.SessionId, tg.RaceCompetitorId, competitor.RaceCompetitorId, InsertPositionInfo.Before);
                    }

                }
            }
        }

        /// <summary>
        /// Pairs index i of NextSessionGrid, in collection order, with index i of the kart list.
        /// For [7, 0, 12] over a four-row grid, row 0 gets kart 7, row 1 is skipped because 0 means
        /// no kart, row 2 gets kart 12, and row 3 lies past the list.
        /// </summary>
        private async Task AssignKartsBasedOnLastSession(List<int> orderedKartIds)
        {
            // Nothing is sent unless copying is on, a next session exists and both lists have
            // rows.
            if (CopyKartAssignment && _nextSession != null && NextSessionGrid.Any() && CurrentSessionResult.Any())
            {
                for (var i = 0; i < NextSessionGrid.Count; i++)
                {
                    if (orderedKartIds.Count > i && orderedKartIds[i] > 0)
                    {
                        // Each call is awaited before the next starts, so assignments reach the
                        // service one at a time in grid order.
                        await AssignKart(_nextSession.SessionId, NextSessionGrid[i].RaceCompetitorId, orderedKartIds[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Same index pairing as AssignKartsBasedOnLastSession, but assigns by kart number through
        /// the transponder map; blank or whitespace numbers are skipped.
        /// </summary>
        private async Task AssignTxBasedOnLastSession(List<string> orderedKartNumbers)
        {
            if (CopyKartAssignment && _nextSession != null && NextSessionGrid.Any() && CurrentSessionResult.Any())
            {
                for (var i = 0; i < NextSessionGrid.Count; i++)
                {
                    if (orderedKartNumbers.Count > i && !string.IsNullOrWhiteSpace(orderedKartNumbers[i]))
                    {
                        await AllocateTxMappedKart(_nextSession.SessionId, NextSessionGrid[i].RaceCompetitorId, orderedKartNumbers[i]);
                    }
                }
            }
        }

        #endregion //[ Drag-Drop ]

        #region [ Lifecycle ]

        /// <summary>
        /// Async void override: base.OnInitialize runs only after the event and karts have loaded.
        /// A failed event lookup yields null, which falls through to kart mode.
        /// </summary>
        protected override async void OnInitialize()
        {
            var eventInfo = await LoadEvent();

            await LoadKarts(eventInfo?.UseTransponderMap ?? false);

            base.OnInitialize();
        }

        /// <summary>
        /// Subscribes before the initial fetches, so notifications that arrive while those fetches
        /// run are still handled.
        /// </summary>
        protected override async void OnActivate()
        {
            // Null session notifications are dropped; OnCurrentSessionChanged decides whether the
            // session belongs to this event.
            _subscriptions.Add(_timingServiceClient.SessionChanged
                .Where(s => s != null)
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(s => OnCurrentSessionChanged(s.Session)));

            // The filter sits after ObserveOn, so _currentSession is read on the dispatcher; only
            // results for the running session replace CurrentSessionResult.
            _subscriptions.Add(_timingServiceClient
                .SessionResultChanged
                .ObserveOn(_dispatcherScheduler)
                .Where(s => (_currentSession != null) && (s.Result.SessionId == _currentSession.SessionId))
                .Subscribe(s => OnCurrentResultChanged(s.Result)));

            _subscriptions.Add(_timingServiceClient
               .TimingStateChanged
               .Where(s => s != null)
               .ObserveOn(_dispatcherScheduler)
               .Subscribe(s => OnTimingStateChanged(s.TimingState)));

            // Grid changes are taken only for the session currently shown as next.
            _subscriptions.Add(_timingServiceClient
                .SessionGridChanged
                .ObserveOn(_dispatcherScheduler)
                .Where(s => _nextSession != null && _nextSession.SessionId == s.SessionId)
                .Subscribe(async x => await OnSessionGridChanged(x.SessionId, x.SessionCompetitors)));

            // A state change of any loaded session of this event reloads only the leaderboard.
            _subscriptions.Add(_timingServiceClient
                .SessionStateChanged
                .ObserveOn(_dispatcherScheduler)
                .Where(s => _sessions != null && _sessions.Any(x => x.SessionId == s.SessionId))
                .Subscribe(x => OnSessionStateChanged()));

            // Name changes are applied to matching rows in place instead of reloading the lists.
            _subscriptions.Add(_timingServiceClient
                .CompetitorUpdated
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(OnCompetitorChanged));

            _subscriptions.Add(_timingServiceClient
                .KartAssigned
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(OnKartAssigned));

            // Leaderboard notifications for other events are dropped before they reach the
            // dispatcher.
            _subscriptions.Add(_timingServiceClient.LeaderboardUpdated
                .Where(m => m.EventId == _eventId)
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(async m => await LoadLeaderboard()));

            // Transponder map changes are applied with no event filter.
            _subscriptions.Add(_timingServiceClient
                .TransponderMapUpdated
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(x => OnTransponderMapUpdated(x.KartNumber, x.TransponderId)));
            // This filter runs before ObserveOn, so _nextSession is read on the thread that
            // delivers the notification.
            _subscriptions.Add(_timingServiceClient
                .TxMappedKartAssigned
                .Where(s => _nextSession != null && _nextSession.SessionId == s.SessionId)
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(x => UpdateCompetitorTxMappedKarts(x.SessionId, x.RaceCompetitorId, x.KartNumber)));

            // Adding, updating or deleting sessions, reordering sessions and changing competitors
            // of this event all lead to a full LoadSessions.
            _subscriptions.Add(_timingServiceClient
                .SessionAdded
                .Where(s => s.EventId == _eventId)
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(async _ => await LoadSessions()));
            _subscriptions.Add(_timingServiceClient
                .SessionUpdated.Where(x => x.EventId == _eventId)
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(async _ => await LoadSessions()));
            _subscriptions.Add(_timingServiceClient
                .EventSessionsUpdated.Where(x => x.EventId == _eventId)
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(async _ => await LoadSessions()));
            _subscriptions.Add(_timingServiceClient
                .EventCompetitorsUpdated.Where(x => x.EventId == _eventId)
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(async _ => await LoadSessions()));
            _subscriptions.Add(_timingServiceClient
                .SessionDeleted.Where(m => m.EventId == _eventId)
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(async x => await LoadSessions()));

            // Resynchronizes first, then loads sessions (which also refreshes the panels), then
            // the leaderboard; the flyouts are registered last.
            await _timingServiceClient.Resynchronize();
            await LoadSessions();
            await LoadLeaderboard();
            _flyoutViewModels.ForEach(vm => _messenger.Send(new RegisterFlyout { FlyoutViewModel = vm }));
            base.OnActivate();
        }

        /// <summary>
        /// A row matches by race competitor id, or by event competitor id when the assignment is
        /// persistent, so a persistent assignment updates every next-grid row of that competitor.
        /// </summary>
        private void OnKartAssigned(KartAssigned kartAssigned)
        {
            if (NextSessionGrid != null && _nextSession != null)
            {
                NextSessionGrid.Where(x => x.RaceCompetitorId == kartAssigned.RaceCompetitorId || (x.EventCompetitorId == kartAssigned.EventCompetitorId && kartAssigned.PersistentAssignment)).ToList()
                    .ForEach(x => { UpdateCompetitorKarts(_nextSession.SessionId, x, kartAssigned.AssignedKarts); });
            }
        }

        /// <summary>
        /// Copies the new name into the next grid, the previous result and the leaderboard;
        /// CurrentSessionResult is not touched here.
        /// </summary>
        private void OnCompetitorChanged(CompetitorUpdated competitorUpdated)
        {
            var cvm = NextSessionGrid.FirstOrDefault(x => x.EventCompetitorId == competitorUpdated.Competitor.EventCompetitorId);
            if (cvm != null)
            {
                cvm.CompetitorName = competitorUpdated.Competitor.Name;
            }

            var cvm2 = PreviousSessionResult.FirstOrDefault(x => x.EventCompetitorId == competitorUpdated.Competitor.EventCompetitorId);
            if (cvm2 != null)
            {
                cvm2.CompetitorName = competitorUpdated.Competitor.Name;
            }

            Leaderboard.FirstOrDefault(x => x.EventCompetitorId == competitorUpdated.Competitor.EventCompetitorId)?.UpdateName(competitorUpdated.Competitor.Name);
        }

        /// <summary>
        /// Async void so the Subscribe callback can start the reload without awaiting it.
        /// </summary>
        private async void OnSessionStateChanged()
        {
            await LoadLeaderboard();
        }

        /// <summary>
        /// Disposes every subscription and empties the list, then unregisters the flyouts, undoing
        /// OnActivate.
        /// </summary>
        protected override


            void OnDeactivate(bool close)
        {
            _subscriptions.ForEach(d => d.SafeDispose());
            _subscriptions.Clear();
            _flyoutViewModels.ForEach(vm => _messenger.Send(new UnregisterFlyout { FlyoutViewModel = vm }));
            base.OnDeactivate(close);
        }

        #endregion // [ Lifecycle ]

        #region [ Load Data ]

        /// <summary>
        /// Moves a transponder to a kart number. An entry already holding the positive id is reset
        /// to 0, then the number's entry takes the id, or a new entry is added. For example,
        /// transponder 5005 moving from kart 12 to kart 7 leaves 12 at 0 and 7 at 5005. An id of 0
        /// or less skips the reset step.
        /// </summary>
        private void OnTransponderMapUpdated(string kartNumber, int transponderId)
        {
            var changed = false;
            if (transponderId > 0)
            {
                foreach (var mappedTransponderViewModel in _mappedTransponders.Where(x => x.TransponderId == transponderId))
                {
                    // EditItem before each change lets the collection view regroup and re-sort
                    // that item when CommitEdit runs.
                    MappedTranspondersView.EditItem(mappedTransponderViewModel);
                    mappedTransponderViewModel.TransponderId = 0;
                    changed = true;
                }
            }

            var mtvm = _mappedTransponders.FirstOrDefault(x => x.Number == kartNumber);
            if (mtvm != null)
            {
                MappedTranspondersView.EditItem(mtvm);
                mtvm.TransponderId = transponderId;
                changed = true;
            }
            else
            {
                mtvm = new MappedTransponderViewModel { Number = kartNumber, TransponderId = transponderId, Allocated = false };
                // A new number is added between AddNewItem and CommitNew so the custom sort places it
                // without a full refresh.
                MappedTranspondersView.AddNewItem(mtvm);
                MappedTranspondersView.CommitNew();
            }

            // A single CommitEdit closes the edit whenever an existing entry changed.
            if (changed)
            {
                MappedTranspondersView.CommitEdit();
            }
        }

        #endregion //[ Load Data ]

        #region [ Commands ]

        /// <summary>
        /// Returns the loaded event, or null when the lookup fails or throws; any exception is
        /// swallowed, and ShowTxMap is set only when the event was found.
        /// </summary>
        private async Task<EventInfo> LoadEvent()
        {
            try
            {
                var rsp = await _timingServiceClient.FindEvent(_eventId);
                _event = rsp.Success ? rsp.Event : null;
                ShowTxMap = _event.UseTransponderMap;
                return _event;
            }
            catch (Exception)
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// Clears the transponder list, then loads data for one mode only. Transponder mode fetches
        /// the map and leaves _karts and ShowKarts alone; kart mode fetches karts and sets
        /// ShowKarts.
        /// </summary>
        private async Task LoadKarts(bool useTxMap)
        {
            _mappedTransponders.Clear();

            if (useTxMap)
            {
                var txMap = await _timingServiceClient.GetTransponderMap();
                if (txMap.Success)
                {
                    // Groups map rows by kart number and keeps, for each number, the first row
                    // with a positive transponder id, or else the first row. For example, kart 3
                    // listed with ids 0 and 4411 becomes one entry holding 4411.
                    var dict = txMap.Map.ToLookup(x => x.KartNumber).Select(x => new
                    {
                        Number = x.Key,
                        Map = x.FirstOrDefault(m => m.TransponderId > 0) ?? x.FirstOrDefault()
                    })
                        .Where(x => x.Map != null)
                        .Select(x => new
                        {
                            x.Number,
                            Map = new MappedTransponderViewModel { Number = x.Number, TransponderId = x.Map.TransponderId, Allocated = false }
                        })
                        .ToDictionary(x => x.Number, x => x.Map);
                    _mappedTransponders.AddRange(dict.Values);
                }
            }
            else
            {
                try
                {
                    var kartsResponse = await _timingServiceClient.GetKarts(false, false);
                    if (kartsResponse.Success)
                    {
                        _karts.Clear();
                        _karts.AddRange(
                            kartsResponse.Karts.Select(k => new KartViewModel
                            {
                                KartId = k.KartId,
                                RaceClassId = k.RaceClassId,
                                Number = k.Number,
                                Name = k.Name,
                                KartTypeId = k.RaceClassId,
                                KartTypeName = k.RaceClassName,
                                NumberBgColour = k.NumberBgColour,
                                NumberFgColour = k.NumberFgColour
                            }));
                    }

                    // True only after a successful load that returned karts, or when settings ask
                    // to show the transponder map; a failed response sets false, while a thrown
                    // exception leaves the old value.
                    ShowKarts = kartsResponse.Success && (_karts.Any() || _timingSettings.ShowTransponderMap);
                }
                catch (Exception)
                {
                }
            }
        }

        public void UpdateTxMap()
        {
            _editTransponderMapFlyoutViewModel.Show();
        }

        /// <summary>
        /// Set as each leaderboard row's NameChangedAction; it only sends the rename, and
        /// OnCompetitorChanged is what changes the rows.
        /// </summary>
        private async Task UpdateCompetitorName(int eventCompetitorId, string newName)
        {
            await _timingServiceClient.UpdateCompetitor(_eventId, eventCompetitorId, newName);
        }

        /// <summary>
        /// Reconciles a row's kart list with the given allocations and returns the same row, so it
        /// can sit inside Select while lists are built. Unless the row is KartUnassigned, it ends
        /// with the allocated karts or with one placeholder (KartId 0, empty Number) whose callback
        /// sends a typed number to AllocateKart.
        /// </summary>
        private CompetitorResultViewModel UpdateCompetitorKarts(int sessionId, CompetitorResultViewModel cvm, IEnumerable<KartSummaryInfo> allocatedKarts)
        {
            if (ShowKarts)
            {
                // An empty allocation on a row that holds only the placeholder needs no change.
                if (allocatedKarts != null && !allocatedKarts.Any() && cvm.Karts.Count == 1 && cvm.Karts[0].KartId == 0)
                {
                    return cvm;
                }

                // internalIds starts as the row's ids, and ids also in the allocation are removed,
                // so what remains are karts no longer allocated. For row [3, 5] and allocation [5,
                // 9]: 5 is removed, 9 is added if it is a known kart, and 3 is dropped below,
                // giving [5, 9].
                var internalIds = cvm.Karts.Select(x => x.KartId).ToList();

                foreach (var id in allocatedKarts.Select(x => x.KartId))
                {
                    if (!internalIds.Contains(id))
                    {
                        var kart = _karts.FirstOrDefault(x => x.KartId == id);
                        // Ids not found in _karts are not shown, and a KartUnassigned row receives
                        // none.
                        if (kart != null && !cvm.KartUnassigned)
                        {
                            cvm.Karts.Add(new AllocatedKartViewModel
                            {
                                KartId = kart.KartId,
                                Number = kart.Number,
                                NumberChangedCallback = (kartId, kartNumber) => { AllocateKart(cvm, sessionId, kartId, kartNumber); },
                                NumberBgColour = kart.NumberBgColour,
                                NumberFgColour = kart.NumberFgColour
                            });
                        }
                    }
                    else
                    {
                        internalIds.Remove(id);
                    }
                }

                foreach (var zombieKart in internalIds.Select(id => new
                {
                    Id = id,
                    Kart = _karts.FirstOrDefault(x => x.KartId == id)
                }))
                {
                    // An id whose kart is missing from _karts stays on the row; the placeholder id
                    // 0 can always be removed.
                    if (zombieKart.Id > 0 && zombieKart.Kart == null)
                    {
                        continue;
                    }

                    var vm = cvm.Karts.FirstOrDefault(x => (zombieKart.Id == 0 && x.KartId == 0) || x.KartId == zombieKart.Id);
                    if (vm != null)
                    {
                        // The callback is cleared before removal, so the dropped view model no
                        // longer calls AllocateKart.
                        vm.NumberChangedCallback = null;
                        cvm.Karts.Remove(vm);
                    }
                }

                if (cvm.Karts.Count == 0 && !cvm.KartUnassigned)
                {
                    cvm.Karts.Add(new AllocatedKartViewModel
                    {
                        KartId = 0,
                        Number = string.Empty,
                        NumberChangedCallback = (kartId, kartNumber) => { AllocateKart(cvm, sessionId, kartId, kartNumber); }
                    });
                }
            }
            else if (ShowTxMap)
            {
                MappedTransponderViewModel txMap = null;
                if (!string.IsNullOrWhiteSpace(cvm.KartNumber))
                {
                    txMap = _mappedTransponders.FirstOrDefault(x => x.Number == cvm.KartNumber);
                }

                if (txMap == null && cvm.TransponderNumber > 0 && cvm.IsUnassigned)
                {
                    txMap = _mappedTransponders.FirstOrDefault(x => x.TransponderId == cvm.TransponderNumber);
                }

                var kart = cvm.Karts.FirstOrDefault();

                // A row with no map entry, or whose first kart shows a different number, is
                // cleared; a matching kart only has its unassigned flag and colours refreshed.
                if (txMap == null || (kart != null && kart.Number != txMap.Number))
                {
                    cvm.Karts.Clear();
                }
                else if(kart != null)
                {
                    kart.TxUnassigned = txMap.Unassigned;
                    kart.NumberBgColour = cvm.NumberBgColour;
                    kart.NumberFgColour = cvm.NumberFgColour;
                }

                // Adds the mapped number when no matching kart is shown, unless the row is
                // KartUnassigned.
                if (txMap != null && (kart == null || kart.Number != txMap.Number))
                {
                    if (!cvm.KartUnassigned)
                    {
                        cvm.Karts.Add(new AllocatedKartViewModel()
                        {
                            Number = txMap.Number,
                            TxUnassigned = txMap.Unassigned,
                            NumberBgColour = cvm.NumberBgColour,
                            NumberFgColour = cvm.NumberFgColour,
                            NumberChangedCallback = (kartId, kartNumber) =>
                            {
                                AllocateKart(cvm, sessionId, kartId, kartNumber);
                            }
                        });
                    }
                }
            }

            // Runs in either mode and in neither, so a row always ends with something to type a
            // number into, unless it is KartUnassigned.
            if (cvm.Karts.Count == 0 && !cvm.KartUnassigned)
            {
                cvm.Karts.Add(new AllocatedKartViewModel
                {
                    KartId = 0,
                    Number = string.Empty,
                    NumberChangedCallback = (kartId, kartNumber) => { AllocateKart(cvm, sessionId, kartId, kartNumber); }
                });
            }

            return cvm;
        }

        /// <summary>
        /// Called from a row's NumberChangedCallback when the user types a kart number.
        /// </summary>
        private async void AllocateKart(CompetitorResultViewModel competitor, int sessionId, int currentKartId, string newKartNumber)
        {
            if (ShowKarts)
            {
                // We will "try" use number but if we have two with same number (across classes) we will use kart class based on sessionClass
                var matching = _karts.Where(k => k.Number.Equals(newKartNumber, StringComparison.OrdinalIgnoreCase)).ToList();
                // Numbers match case-insensitively and can repeat across classes, so a kart of the
                // competitor's race class wins, otherwise the first match. With karts numbered 10
                // in classes 1 and 2 and a class-2 competitor, the class-2 kart is chosen; an
                // unknown number does nothing.
                var targetKart = matching.FirstOrDefault(k => k.RaceClassId == competitor.RaceClassId) ?? matching.FirstOrDefault();

                if (targetKart != null)
                {
                    UpdateCompetitorKarts(sessionId, competitor, new[]
                    {
                            new KartSummaryInfo{KartId =  targetKart.KartId, Number = targetKart.Number, Name = targetKart.Name}
                        });

                    await AssignKart(sessionId, competitor.RaceCompetitorId, targetKart.KartId);
                }
            }
            else if (ShowTxMap)
            {
                // In transponder mode the typed number must equal a map entry's number exactly,
                // case included, before the service is asked.
                if (_mappedTransponders.FirstOrDefault(t => newKartNumber.Equals(t.Number)) != null)
                {
                    await AllocateTxMappedKart(sessionId, competitor.RaceCompetitorId, newKartNumber);
                }
            }
        }

        /// <summary>
        /// Rebuilds the grid from the pushed competitors, then reloads sessions; that reload
        /// rebuilds the grid again only if the next session's name changed.
        /// </summary>
        private async Task OnSessionGridChanged(int sessionId, IEnumerable<SessionCompetitorInfo> sessionCompetitors)
        {
            if (_nextSession == null || _nextSession.SessionId != sessionId)
            {
                return;
            }

            await UpdateNextSessionGrid(sessionId, sessionCompetitors);

            await LoadSessions();
        }

        /// <summary>
        /// Applies a transponder-mapped kart notification to the matching next-grid row: sets its
        /// kart number, clears its message and reconciles its karts.
        /// </summary>
        private void UpdateCompetitorTxMappedKarts(int sessionId, int raceCompetitorId, string kartNumber)
        {
            if(NextSessionGrid == null) {
                return;
            }
            var cvm = NextSessionGrid.FirstOrDefault(x => x.RaceCompetitorId == raceCompetitorId);
            if (cvm != null)
            {
                cvm.KartNumber = kartNumber;
                cvm.Message = "";
                UpdateCompetitorKarts(sessionId, cvm, new[]
                {
                        new KartSummaryInfo {Number = kartNumber, Name = kartNumber}
                    });
            }
        }

        /// <summary>
        /// Stores the state and raises CanTimeSession so the bound command re-evaluates.
        /// </summary>
        private void OnTimingStateChanged(TimingState? timingState)
        {
            _timingState = timingState;

            NotifyOfPropertyChange(nameof(CanTimeSession));
        }

        /// <summary>
        /// When the call fails, the previous _sessions and panels are kept.
        /// </summary>
        private async Task LoadSessions()
        {
            var rsp = await _timingServiceClient.GetEventSessions(_eventId);
            if (rsp.Success)
            {
                _sessions = rsp.Sessions;

                await RefreshPanels();
            }
        }


        /// <summary>
        /// Replaces the whole leaderboard on success; a failed response keeps the old rows, and
        /// exceptions are swallowed.
        /// </summary>
        private async Task LoadLeaderboard()
        {
            try
            {
                var response = await _timingServiceClient.GetLeaderboard(_eventId);
                if (response.Success)
                {
                    Leaderboard.Clear();
                    Leaderboard.AddRange(
                        response.Leaderboard.Select(x =>
                                                        new CompetitorPointsViewModel
                                                        {
                                                            EventCompetitorId = x.EventCompetitorId,
                                                            CompetitorName = x.CompetitorName,
                                                            Position = x.Position,
                                                            BestLaptime = x.BestLaptime,
                                                            Points = x.TotalPoints,
                                                            PointsAdjustment = x.PointsAdjustment,
                                                            NumberOfRaces = x.NumberOfRacesCompleted,
                                                            NameChangedAction = UpdateCompetitorName
                                                        }));
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Rebuilds the current result from scratch on every notification, then recomputes which
        /// karts are in use.
        /// </summary>
        private void OnCurrentResultChanged(SessionCurrentResult result)
        {
            CurrentSessionResult.Clear();
            // True when any row is a real competitor rather than a kart competitor; passed to
            // every row's mapping.
            var hasAssignedCompetitors = result.Result.Any(x => x.RaceCompetitorId > 0 && !x.IsKartCompetitor);
            CurrentSessionResult.AddRange(result.Result.Select(x => UpdateCompetitorKarts(result.SessionId,
                x.MapCompetitorResult(new CompetitorResultViewModel(), useTxMap: ShowTxMap, hasAssignedCompetitors: hasAssignedCompetitors, precision: (TimeStampPrecisionInfo)result.DecPlaces, raceTime: result.RaceTime),
                x.Karts.Select(k => new KartSummaryInfo() { KartId = k.Item1, Number = k.Item2, Name = k.Item3 }))));

            // A kart counts as allocated when any current-result row holds its id, and
            // EditCurrentResultCompetitor offers only the others; Refresh regroups the view by the
            // new flags.
            var currentIds = CurrentSessionResult.SelectMany(x => x.Karts).Select(k => k.KartId).ToList();
            foreach (var kart in _karts)
            {
                kart.Allocated = currentIds.Contains(kart.KartId);
            }

            KartsView.Refresh();
        }

        /// <summary>
        /// A session from another event clears _currentSession, which shows the overlay and lets
        /// RefreshPanels choose from every session.
        /// </summary>
        private async void OnCurrentSessionChanged(SessionInfo session)
        {
            if (session == null || session.EventId != _eventId)
            {
                _currentSession = null;
            }
            else
            {
                _currentSession = session;
            }

            NotifyOfPropertyChange(nameof(ShowNotTimingOverlay));
            KartsView.Refresh();
            await LoadSessions();
            await LoadLeaderboard();
        }

        /// <summary>
        /// Picks the panels from _sessions, leaving out the current session. Previous is the
        /// latest-started Finished or ResultConfirmed session; next is the NotStarted session with
        /// the lowest SessionNumber. With Heat 1 finished, Heat 2 confirmed and started later, and
        /// Heat 3 (number 3) and Final (number 4) not started, previous is Heat 2 and next is Heat
        /// 3.
        /// </summary>
        private async Task RefreshPanels()
        {
            CurrentSessionName = _currentSession == null ? string.Empty : _currentSession.SessionName;

            var prev = _sessions == null || _sessions.Length == 0 ? null :
                _sessions.Where(s => _currentSession == null || _currentSession.SessionId != s.SessionId)
                    .Where(s => s.Status == SessionState.Finished || s.Status == SessionState.ResultConfirmed).OrderByDescending(s => s.SessionStartTime).FirstOrDefault();
            if (prev == null)
            {
                PreviousSessionName = string.Empty;
                _previousSession = null;
                PreviousSessionResult.Clear();
            }
            else
            {
                _previousSession = prev;
                // The result is reloaded only when the chosen session's name differs from the one
                // shown; _previousSession is set before that because LoadPreviousResult reads its
                // precision.
                if (PreviousSessionName != prev.SessionName)
                {
                    PreviousSessionName = prev.SessionName;

                    PreviousSessionResult.Clear();
                    await LoadPreviousResult(prev.SessionId);
                }
            }

            var next = _sessions == null || _sessions.Length == 0 ? null :
                _sessions.Where(s => _currentSession == null || _currentSession.SessionId != s.SessionId).Where(s => s.Status == SessionState.NotStarted).OrderBy(s => s.SessionNumber).FirstOrDefault();
            // With no next session, the grid is emptied and every action that needs _nextSession
            // is disabled.
            if (next == null)
            {
                NextSessionName = string.Empty;
                _nextSession = null;
                NextSessionGrid.Clear();
            }
            else if (NextSessionName != next.SessionName)
            {
                _nextSession = next;
                NextSessionName = next.SessionName;

                await LoadNextSessionGrid(next.SessionId);
            }

            // The next session may have appeared or gone, so command availability is raised again.
            NotifyOfPropertyChange(nameof(CanTimeSession));
        }

        /// <summary>
        /// Asks the service to recalculate the previous session's result and shows the returned
        /// rows; does nothing when there is no previous session.
        /// </summary>
        public async Task RefreshResult()
        {
            if (_previousSession == null)
            {
                return;
            }

            var rsp = await _timingServiceClient.RecalculateResult(_previousSession.SessionId, false);
            if (rsp.Success)
            {
                var hasAssignedCompetitors = rsp.Result.Any(x => x.RaceCompetitorId > 0 && !x.IsKartCompetitor);
                PreviousSessionResult.Clear();
                PreviousSessionResult.AddRange(
                    rsp.Result.Select(x => UpdateCompetitorKarts(_previousSession.SessionId, x.MapCompetitorResult(new CompetitorResultViewModel(), hasAssignedCompetitors, _previousSession.TimeStampPrecision), x.Karts)));
            }
        }

        private async Task LoadNextSessionGrid(int sessionId)
        {
            var response = await _timingServiceClient.GetSessionCompetitors(sessionId);
            if (response.Success)
            {
                await UpdateNextSessionGrid(sessionId, response.SessionCompetitors);
            }
        }

        /// <summary>
        /// Captures the old grid's order before clearing it, so the copy step uses the karts of the
        /// grid being replaced; when the grid is empty, as on a first load, the current result's
        /// order is used instead.
        /// </summary>
        private async Task UpdateNextSessionGrid(int sessionId, IEnumerable<SessionCompetitorInfo> grid)
        {
            var orderedIds = NextSessionGrid.OrderBy(x => x.GridPosition).Select(x => x.Karts.FirstOrDefault()).Select(k => k?.KartId ?? 0).ToList();
            if (orderedIds.Count == 0 && CurrentSessionResult.Any())
            {
                orderedIds = CurrentSessionResult.OrderBy(x => x.GridPosition).Select(x => x.Karts.FirstOrDefault()).Select(k => k?.KartId ?? 0).ToList();
            }

            var orderedKartNumbers = NextSessionGrid.OrderBy(x => x.GridPosition).Select(x => x.KartNumber).ToList();
            if (orderedKartNumbers.Count == 0 && CurrentSessionResult.Any())
            {
                orderedKartNumbers = CurrentSessionResult.OrderBy(x => x.GridPosition).Select(x => x.KartNumber).ToList();
            }

            NextSessionGrid.Clear();
            // Each new row passes through UpdateCompetitorKarts with the karts the server
            // assigned.
            NextSessionGrid.AddRange(grid.Select(x =>
                UpdateCompetitorKarts(sessionId, x.MapCompetitorResult(new CompetitorResultViewModel(), SystemMode.Corporate, ShowTxMap, ShowKarts, false, false), x.AssignedKarts)));

            // The copy sends anything only when CopyKartAssignment is on, a check made inside the
            // assign methods.
            if (ShowKarts)
            {
                await AssignKartsBasedOnLastSession(orderedIds);
            }
            else if (ShowTxMap)
            {
                await AssignTxBasedOnLastSession(orderedKartNumbers);
            }
        }

        /// <summary>
        /// Requests the result with an empty class filter; precision comes from _previousSession,
        /// which RefreshPanels sets before calling.
        /// </summary>
        private async Task LoadPreviousResult(int sessionId)
        {
            var rsp = await _timingServiceClient.GetSessionResult(sessionId, new ClassFilterInfo[0], false);
            if (rsp.Success)
            {
                var hasAssignedCompetitors = rsp.Result.Any(x => x.RaceCompetitorId > 0 && !x.IsKartCompetitor);
                PreviousSessionResult.Clear();
                PreviousSessionResult.AddRange(
                    rsp.Result.Select(
                        x =>
                        UpdateCompetitorKarts(sessionId,
                        x.MapCompetitorResult(new CompetitorResultViewModel(), hasAssignedCompetitors, _previousSession.TimeStampPrecision),
                        x.Karts)));
            }
        }

        /// <summary>
        /// Switches timing to the next session; a refused change passes its error to ShowError, and
        /// exceptions are swallowed.
        /// </summary>
        public async Task TimeSession()
        {
            try
            {
                var result = await _timingServiceClient.ChangeSession(_nextSession.EventId, _nextSession.SessionId);
                if (!result.Success)
                {
                    ShowError(result.Error);
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Each print command sends to the printer with the same single printer-options tuple and
        /// swallows exceptions.
        /// </summary>
        public async Task PrintLeaderboard()
        {
            try
            {
                await _timingServiceClient.Reports.PrintLeaderboard(_eventId, ReportOutput.Printer, new[] { new Tuple<string, int>(string.Empty, 1) });
            }
            catch (Exception)
            {
                // ignore
            }
        }

        public async Task PrintNextGrid()
        {
            if (_nextSession == null)
            {
                return;
            }

            try
            {
                // Uses the event's default grid layout, or GridFull when the event did not load.
                var layout = _event?.DefaultGridReportFormat ?? GridReportFormat.GridFull;
                await _timingServiceClient.Reports.PrintGrid(new[] { _nextSession.SessionId }, layout, ReportOutput.Printer,
                    new[] { new Tuple<string, int>(string.Empty, 1) });
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Prints grids for the whole event, but still requires a next session to exist.
        /// </summary>
        public async Task PrintAllGrids()
        {
            if (_nextSession == null)
            {
                return;
            }

            try
            {
                await _timingServiceClient.Reports.PrintHeatGrids(_eventId, null, null, ReportOutput.Printer, new[] { new Tuple<string, int>(string.Empty, 1) }, true, true);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Prints the previous session's result with no class filter.
        /// </summary>
        public async Task PrintPreviousResult()
        {
            if (_previousSession == null)
            {
                return;
            }

            try
            {
                await _timingServiceClient.Reports.PrintResult(new[] { _previousSession.SessionId }, ReportOutput.Printer, new[] { new Tuple<string, int>(string.Empty, 1) },
                    false, false, new ClassFilterInfo[0], null);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Prints the previous session's lap times, sorted by position.
        /// </summary>
        public async Task PrintPreviousLaptimes()
        {
            if (_previousSession == null)
            {
                return;
            }

            try
            {
                await _timingServiceClient.Reports.PrintCompetitorResult(_eventId, null, new[] { _previousSession.SessionId }, false, CompetitorResultSort.Position, output: ReportOutput.Printer,
                    printerOptions: new[] { new Tuple<string, int>(string.Empty, 1) });
            }
            catch (Exception)
            {
                // ignored
            }
        }

        #endregion //[ Commands ]

        #region [ Utility ]

        private void ShowError(string error)
        {
        }

        /// <summary>
        /// Opens the live competitor flyout for a current-result row, giving it the row's first
        /// kart and the ids of karts that OnCurrentResultChanged left unallocated; does nothing
        /// when no session is timed.
        /// </summary>
        public async Task EditCurrentResultCompetitor(CompetitorResultViewModel vm)
        {
            if (_currentSession == null)
            {
                return;
            }

            var kartNumber = vm.Karts.FirstOrDefault()?.Number;
            var currentKartId = vm.Karts.FirstOrDefault()?.KartId;

            var availableKartIds = _karts.Where(x => !x.Allocated).Select(x => x.KartId).ToList();

            await _editLiveCompetitorFlyoutViewModel.Show(_eventId, _currentSession.SessionId, vm.EventCompetitorId, vm.RaceCompetitorId, kartNumber, currentKartId, false, TyreTypeInfo.Unknown, false, new List<Tuple<string, bool>>(), availableKartIds, _currentSession.TimeStampPrecision, EventCompetitorType.Individual, _event.IsImported);
        }

        public void EditNextSessionCompetitor(object val)
        {
        }


        public void EditCompletedSessionCompetitor(object val)
        {
        }

        /// <summary>
        /// Opens the leaderboard flyout with the row's points and points adjustment.
        /// </summary>
        public void EditCompetitor(CompetitorPointsViewModel vm)
        {
            _editLeaderboardFlyout.Show(_eventId, vm.EventCompetitorId, vm.CompetitorName, vm.Points, vm.PointsAdjustment);
        }

        /// <summary>
        /// Returns the service's success flag; callers in this class await it but do not use the
        /// value.
        /// </summary>
        private async Task<bool> AssignKart(int sessionId, int raceCompetitorId, int kartId)
        {
            var response = await _timingServiceClient.AssignKart(sessionId, raceCompetitorId, kartId, false);

            return response.Success;
        }

        /// <summary>
        /// Sends the transponder-map assignment; the response is not inspected.
        /// </summary>
        private async Task AllocateTxMappedKart(int sessionId, int raceCompetitorId, string kartNumber)
        {
            await _timingServiceClient.AssignKartFromTxMap(sessionId, raceCompetitorId, kartNumber);
        }

        #endregion //[ Utility ]
    }
}
