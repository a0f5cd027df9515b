/*
 * Drives the screen for one arrive-and-drive event. It keeps four bound lists in step with the
 * timing service: registrations that still have runs to start, the queue of next drivers, live
 * results, and the karts with their allocation state. OnActivate must run first. It subscribes to
 * the service's notification streams, marshalled onto the dispatcher, then registers flyouts,
 * reads the sector count and event details, and loads the lists. OnDeactivate unregisters the
 * flyouts and disposes the subscriptions. Result rows and kart allocation share state: each result
 * update rewrites rows under _resultLock and then re-derives every kart's Allocated flag from the
 * karts held by those rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using Caliburn.Micro;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNo.UI.CommonViews;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.CommonViews.TimingScreens;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive.Flyouts;
using ObriNo.UI.Modules.Timing;
using AllocatedKartViewModel = ObriNo.UI.Modules.Timing.AllocatedKartViewModel;
using CompetitorResultViewModel = ObriNo.UI.CommonViews.CompetitorResultViewModel;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;

namespace ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive
{
    /// <summary>
    /// Exposes three of its flyouts through IHasFlyouts. All five flyouts are announced to the
    /// shell by messenger while the screen is active.
    /// </summary>
    public class ArriveAndDriveEventViewModel : EventViewModelBase, IHasFlyouts
    {
        private readonly IAddCompetitorRegistrationViewModel _addCompetitorViewModel;
        /// <summary>
        /// Backing list for CurrentResults. It is changed and iterated only inside _resultLock, by
        /// OnResultChanged and OnSessionTimeChanged.
        /// </summary>
        private readonly BindableCollection<CompetitorResultViewModel> _currentResults;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly IEditCompetitorViewModel _editCompetitorViewModel;
        private readonly IEditArriveAndDriveEventInfoFlyoutViewModel _editEventFlyout;
        private readonly IEditTransponderMapFlyoutViewModel _editTransponderMapFlyoutViewModel;
        private readonly int _eventId;
        private readonly IMessenger _messenger;
        private readonly ILogger _logger;
        private readonly IPrintOptionsFlyoutViewModel _printOptionsFlyout;
        private readonly BindableCollection<CompetitorRegistrationViewModel> _registrations;
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Guards _currentResults so a session time tick never iterates the rows while a result
        /// update is removing or adding them.
        /// </summary>
        private readonly object _resultLock = new object();
        /// <summary>
        /// Filled in OnActivate and emptied in OnDeactivate, so each activation holds exactly one
        /// set of live handlers.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        private bool _canStart;
        private bool _canStop;
        /// <summary>
        /// Last session time received. Newly mapped rows use it to compute remaining time at once
        /// instead of waiting for the next tick. It stays at its default until the first
        /// SessionTimeChanged arrives.
        /// </summary>
        private TimeStamp _currentSessionTime;
        private EventInfo _event;
        /// <summary>
        /// Session of the latest available result; it starts at 0. A change triggers
        /// IgnoredLaps.SetSession, and the value is passed to the edit competitor flyout.
        /// </summary>
        private int _sessionId;
        private bool _showNotTimingOverlay;
        private bool _showSector1Column;
        private bool _showSector2Column;
        private bool _showSector3Column;
        private bool _showStart;
        private bool _showStop;
        private string _status;

        public ArriveAndDriveEventViewModel(
            ITimingServiceClient timingServiceClient,
            IDispatcherScheduler dispatcherScheduler,
            IMessenger messenger,
            ILogger logger,
            IAddCompetitorRegistrationViewModel addCompetitorViewModel,
            IPrintOptionsFlyoutViewModel printOptionsFlyout,
            IEditCompetitorViewModel editCompetitorViewModel,
            IEditArriveAndDriveEventInfoFlyoutViewModel editEventFlyout,
            IEditTransponderMapFlyoutViewModel editTransponderMapFlyoutViewModel,
            AutoIgnoredLapsViewModel ignoredLapsViewModel,
            int eventId,
            string eventName)
            : base(eventId, eventName)
        {
            _timingServiceClient = timingServiceClient;
            _dispatcherScheduler = dispatcherScheduler;
            _messenger = messenger;
            _logger = logger;
            _addCompetitorViewModel = addCompetitorViewModel;
            _printOptionsFlyout = printOptionsFlyout;
            _editCompetitorViewModel = editCompetitorViewModel;
            _editEventFlyout = editEventFlyout;
            _editTransponderMapFlyoutViewModel = editTransponderMapFlyoutViewModel;
            IgnoredLaps = ignoredLapsViewModel;
            _eventId = eventId;
            _timingServiceClient = timingServiceClient;
            _dispatcherScheduler = dispatcherScheduler;
            // Uses Caliburn.Micro's ConductWith so the ignored laps view model is activated,
            // deactivated and closed together with this screen.
            IgnoredLaps.ConductWith(this);

            // Only these three flyouts are exposed here. The add and edit competitor flyouts reach
            // the shell only through the RegisterFlyout messages sent in OnActivate.
            Flyouts =
                new BindableCollection<IFlyoutBaseViewModel>
                {
                    _printOptionsFlyout,
                    _editEventFlyout,
                    _editTransponderMapFlyoutViewModel
                };

            _registrations = new BindableCollection<CompetitorRegistrationViewModel>();
            // The default view of a list is a ListCollectionView, so the casts below hold.
            // Grouping by NextRunStartTime puts drivers booked for the same start under one
            // heading, and CompetitorRegistrationListSort orders them.
            Registrations = CollectionViewSource.GetDefaultView(_registrations) as IEditableCollectionView;
            ((ListCollectionView)Registrations).CustomSort = new CompetitorRegistrationListSort();
            ((ListCollectionView)Registrations).GroupDescriptions.Add(new PropertyGroupDescription("NextRunStartTime"));

            Karts = new BindableCollection<KartViewModel>();
            // Grouped by AllocatedState. Changing a kart's Allocated flag therefore has to be
            // wrapped in EditItem/CommitEdit so the view can move the kart to its new group and
            // re-sort it.
            KartsView = (ListCollectionView)CollectionViewSource.GetDefaultView(Karts);
            KartsView.GroupDescriptions.Add(
                new PropertyGroupDescription
                {
                    PropertyName = "AllocatedState"
                });
            KartsView.CustomSort = new KartListSort();

            _currentResults = new BindableCollection<CompetitorResultViewModel>();
            // Rows are sorted by Position. OnResultChanged edits existing rows through
            // EditItem/CommitEdit so a row whose position changed is placed again.
            CurrentResults = CollectionViewSource.GetDefaultView(_currentResults) as IEditableCollectionView;
            ((ListCollectionView)CurrentResults).SortDescriptions.Add(new SortDescription("Position", ListSortDirection.Ascending));

            NextDrivers = new BindableCollection<QueuedCompetitorViewModel>();
        }

        public AutoIgnoredLapsViewModel IgnoredLaps { get; }

        public IEditableCollectionView CurrentResults { get; }

        /// <summary>
        /// Private; the UI binds to KartsView, which is built over this collection.
        /// </summary>
        private IObservableCollection<KartViewModel> Karts { get; }

        public ListCollectionView KartsView { get; }

        public IEditableCollectionView Registrations { get; }

        public IObservableCollection<QueuedCompetitorViewModel> NextDrivers { get; }

        public bool ShowStart
        {
            get { return _showStart; }
            set { Set(ref _showStart, value); }
        }

        public bool ShowNotTimingOverlay
        {
            get { return _showNotTimingOverlay; }
            set { Set(ref _showNotTimingOverlay, value); }
        }

        /// <summary>
        /// False until FindEvent succeeds in OnActivate, which then raises the change notification
        /// for this property.
        /// </summary>
        public bool ShowUpdateTxMap => _event?.UseTransponderMap ?? false;

        public void UpdateTxMap()
        {
            _editTransponderMapFlyoutViewModel.Show();
        }

        public bool CanStart
        {
            get { return _canStart; }
            set { Set(ref _canStart, value); }
        }

        public string Status
        {
            get { return _status; }
            set { Set(ref _status, value); }
        }
        public bool ShowStop
        {
            get { return _showStop; }
            set { Set(ref _showStop, value); }
        }

        public bool CanStop
        {
            get { return _canStop; }
            set { Set(ref _canStop, value); }
        }

        public string NoDriversWaiting =>
            "No drivers waiting.  Double click the next registered drivers to add.";

        /// <summary>
        /// Derived from NextDrivers.Count and not raised by the collection. ReloadQueuedCompetitors
        /// notifies this property and ShowNextDrivers after it rebuilds the list.
        /// </summary>
        public bool ShowNoDriversWaiting => NextDrivers.Count == 0;

        public bool ShowNextDrivers => NextDrivers.Count > 0;

        /// <summary>
        /// The three sector flags are set only by SetSectors.
        /// </summary>
        public bool ShowSector1Column
        {
            get { return _showSector1Column; }
            private set { Set(ref _showSector1Column, value); }
        }

        public bool ShowSector2Column
        {
            get { return _showSector2Column; }
            private set { Set(ref _showSector2Column, value); }
        }

        public bool ShowSector3Column
        {
            get { return _showSector3Column; }
            private set { Set(ref _showSector3Column, value); }
        }

        public IObservableCollection<IFlyoutBaseViewModel> Flyouts { get; }

        /// <summary>
        /// Only sends the request. Status, ShowStart, CanStart and the stop flags change when the
        /// service's ArriveAndDriveSettingsChanged notification reaches
        /// OnArriveAndDriveSettingsChanged.
        /// </summary>
        public async Task Start()
        {
            var response = await _timingServiceClient.StartArriveAndDrive(_eventId);

            if (!response.Success)
            {
                ShowError(response.Error);
            }
        }

        public async Task Stop()
        {
            var response = await _timingServiceClient.StopArriveAndDrive(_eventId);
            if (!response.Success)
            {
                ShowError(response.Error);
            }
        }

        private void ShowError(string error)
        {
        }

        /// <summary>
        /// Caliburn does not await this async void override, so base.OnActivate runs only after all
        /// loading completes. Subscriptions come first so notifications raised during the initial
        /// loads still reach the handlers.
        /// </summary>
        protected override async void OnActivate()
        {
            // Every stream is observed on the dispatcher so handlers can touch bound collections.
            // Queue and event-updated notifications are filtered to this event before marshalling.
            // Results are filtered inside OnResultChanged, and the settings handler compares
            // CurrentEventId itself.
            _subscriptions.AddRange(
                new[]
                {
                    _timingServiceClient.ArriveAndDriveSettingsChanged.ObserveOn(_dispatcherScheduler)
                        .Subscribe(OnArriveAndDriveSettingsChanged),
                    _timingServiceClient.ArriveAndDriveRegReceived.ObserveOn(_dispatcherScheduler)
                        .Subscribe(async x => { await OnArriveAndDriveRegistrationReceived(x); }),
                    _timingServiceClient.SessionResultChanged.ObserveOn(_dispatcherScheduler)
                        .Subscribe(x => { OnResultChanged(x.Result); }),
                    _timingServiceClient.SessionTimeChanged.ObserveOn(_dispatcherScheduler)
                        .Subscribe(x => { OnSessionTimeChanged(x.Time); }),
                    _timingServiceClient.EventCompetitorQueueChanged.Where(x => x.EventId == _eventId)
                        .ObserveOn(_dispatcherScheduler).Subscribe(async x => { await OnQueuedCompetitorsChanged(); }),
                    _timingServiceClient.EventUpdated.Where(x => x.EventId == _eventId).ObserveOn(_dispatcherScheduler)
                        .Subscribe(m => { EventName = m.NewEventInfo.Name; })
                });
            _messenger.Send(new RegisterFlyout {FlyoutViewModel = _addCompetitorViewModel});
            _messenger.Send(new RegisterFlyout {FlyoutViewModel = _editCompetitorViewModel});
            _messenger.Send(new RegisterFlyout {FlyoutViewModel = _printOptionsFlyout});
            _messenger.Send(new RegisterFlyout {FlyoutViewModel = _editEventFlyout});
            _messenger.Send(new RegisterFlyout {FlyoutViewModel = _editTransponderMapFlyoutViewModel});
            var numberOfSectorsResponse = await _timingServiceClient.GetNumberOfSectors();
            // A failed lookup counts as zero sectors, which hides all three sector columns.
            SetSectors(numberOfSectorsResponse.Success ? numberOfSectorsResponse.NumberOfSectors : 0);
            await _timingServiceClient.Resynchronize();
            var edtResponse = await _timingServiceClient.FindEvent(_eventId);
            // On failure _event stays null. AddCompetitors then falls back to its defaults, and
            // ShowUpdateTxMap stays false.
            if (edtResponse.Success)
            {
                _event = edtResponse.Event;
                NotifyOfPropertyChange(nameof(ShowUpdateTxMap));
            }

            // The three loads run in parallel. Each one clears and refills its own collection:
            // Karts, _registrations or NextDrivers.
            await Task.WhenAll(LoadKarts(), LoadCompetitors(), ReloadQueuedCompetitors());
            base.OnActivate();
        }

        /// <summary>
        /// Worked values: 0 or 1 sectors hide every column, 2 shows Sector1 and Sector2, and 3 or
        /// more show all three.
        /// </summary>
        private void SetSectors(int numberOfSectors)
        {
            ShowSector1Column = numberOfSectors > 1;
            ShowSector2Column = numberOfSectors > 1;
            ShowSector3Column = numberOfSectors > 2;
        }

        /// <summary>
        /// Reloads the registrations first and then the queue, in sequence, each from a fresh
        /// service response.
        /// </summary>
        private async Task OnQueuedCompetitorsChanged()
        {
            await LoadCompetitors();
            await ReloadQueuedCompetitors();
        }

        /// <summary>
        /// Rebuilds the queue wholesale from the service. On a failed response the current
        /// NextDrivers list is left as it was.
        /// </summary>
        private async Task ReloadQueuedCompetitors()
        {
            var response = await _timingServiceClient.GetQueuedCompetitors(_eventId);
            if (response.Success)
            {
                NextDrivers.Clear();
                NextDrivers.AddRange(
                    response.QueuedCompetitors.Select(
                        x =>
                            new QueuedCompetitorViewModel
                            {
                                EventId = x.EventId,
                                EventCompetitorId = x.EventCompetitorId,
                                CompetitorName = x.CompetitorName,
                                RunDuration = x.RunDuration
                            }));
                NotifyOfPropertyChange(nameof(ShowNoDriversWaiting));
                NotifyOfPropertyChange(nameof(ShowNextDrivers));
            }
        }

        /// <summary>
        /// Unregisters the same five flyouts that OnActivate registered, then disposes every
        /// subscription so no handler runs while the screen is inactive.
        /// </summary>
        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            _messenger.Send(new UnregisterFlyout {FlyoutViewModel = _addCompetitorViewModel});
            _messenger.Send(new UnregisterFlyout {FlyoutViewModel = _editCompetitorViewModel});
            _messenger.Send(new UnregisterFlyout {FlyoutViewModel = _printOptionsFlyout});
            _messenger.Send(new UnregisterFlyout {FlyoutViewModel = _editEventFlyout});
            _messenger.Send(new UnregisterFlyout {FlyoutViewModel = _editTransponderMapFlyoutViewModel});

            foreach (var sub in _subscriptions)
            {
                sub.SafeDispose();
            }

            // Emptied so the next OnActivate starts from a clean list instead of disposing stale
            // entries again.
            _subscriptions.Clear();
        }

        /// <summary>
        /// Replaces every kart view model. The new instances carry no allocation from earlier
        /// results until the next OnResultChanged recomputes Allocated from the current rows.
        /// </summary>
        private async Task LoadKarts()
        {
            var response = await _timingServiceClient.GetKarts(false, false);
            if (response.Success)
            {
                Karts.Clear();
                Karts.AddRange(
                    response.Karts.Select(
                        k =>
                            new KartViewModel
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
        }

        /// <summary>
        /// Stores the time for later mappings and recalculates remaining time on every current row
        /// while holding the lock.
        /// </summary>
        private void OnSessionTimeChanged(TimeStamp newTime)
        {
            _currentSessionTime = newTime;
            lock (_resultLock)
            {
                foreach (var cvm in _currentResults)
                {
                    cvm.CalculateRemainingTime(newTime);
                }
            }
        }

        /// <summary>
        /// Results for other events are dropped. A result with ResultAvailable false leaves the
        /// rows untouched.
        /// </summary>
        private void OnResultChanged(SessionCurrentResult result)
        {
            if (result.EventId != _eventId)
            {
                return;
            }

            if (result.ResultAvailable)
            {
                lock (_resultLock)
                {
                    // A new session id is stored and handed to IgnoredLaps. That call is started
                    // without awaiting and goes through NotAwaited with the logger and a context
                    // name.
                    if (_sessionId != result.SessionId)
                    {
                        _sessionId = result.SessionId;
                        IgnoredLaps.SetSession(_sessionId).NotAwaited(_logger, "OnResultChanged");
                    }

                    // Only competitors marked Seen are shown. For example, a row whose competitor
                    // is now unseen or absent is removed by the loop below.
                    var seenCompetitors =
                        result.Result.Where(c => c.Seen)
                            .ToList();

                    //Remove fully deleted competitors 
                    foreach (var cvm in _currentResults.Where(x => seenCompetitors.All(r => r.RaceCompetitorId != x.RaceCompetitorId)).ToList()) //Copy list
                    {
                        _currentResults.Remove(cvm);
                    }

                    // True when any seen competitor has a positive RaceCompetitorId and is not a
                    // kart competitor. The same flag is passed when mapping every row.
                    var hasAssignedCompetitors =
                        seenCompetitors.Any(
                            x => x.RaceCompetitorId > 0 && !x.IsKartCompetitor);

                    foreach (var cr in seenCompetitors)
                    {
                        // Rows are matched to results by RaceCompetitorId.
                        var epv =
                            _currentResults.FirstOrDefault(
                                x =>
                                    x.RaceCompetitorId == cr.RaceCompetitorId);

                        var addNew = false;

                        // A new row is fully mapped before it is added, so it enters the sorted
                        // view already populated. An existing row is edited between EditItem and
                        // CommitEdit so the view can re-sort it.
                        if (epv == null)
                        {
                            epv = new CompetitorResultViewModel {RaceCompetitorId = cr.RaceCompetitorId, EventCompetitorId = cr.EventCompetitorId};
                            addNew = true;
                        }
                        else
                        {
                            CurrentResults.EditItem(epv);
                        }

                        // DecPlaces is cast to the precision type used to format the times.
                        MapCompetitorResult(cr, epv, hasAssignedCompetitors, (TimeStampPrecisionInfo)result.DecPlaces, result.RaceTime);

                        if (addNew)
                        {
                            _currentResults.Add(epv);
                        }
                        else
                        {
                            CurrentResults.CommitEdit();
                        }
                    }

                    // After all rows are mapped, every kart's Allocated flag is recomputed from
                    // the union of karts on all rows. This also releases karts whose rows were
                    // removed above.
                    UpdateCompetitorKarts();
                }
            }
        }

        /// <summary>
        /// Copies the service result into the row, recalculates remaining time from the last
        /// session tick, then syncs the row's kart list.
        /// </summary>
        private void MapCompetitorResult(ResultCompetitorInfo cr, CompetitorResultViewModel cvm, bool hasAssignedCompetitors, TimeStampPrecisionInfo precision, TimeStamp raceTime)
        {
            cr.MapCompetitorResult(cvm, true, hasAssignedCompetitors, precision, raceTime);
            cvm.CalculateRemainingTime(_currentSessionTime);

            UpdateCompetitorKarts(
                cvm,
                cr.Karts);
        }

        /// <summary>
        /// Example: the rows hold karts 3 and 7, kart 5 is flagged allocated and kart 7 is not.
        /// Kart 5 becomes unallocated and kart 7 allocated. Only karts whose flag changes are put
        /// into edit.
        /// </summary>
        private void UpdateCompetitorKarts()
        {
            var competitorKarts =
                _currentResults.SelectMany(r => r.Karts).ToList();

            foreach (var kart in Karts)
            {
                var allocated =
                    competitorKarts.Any(k => k.KartId == kart.KartId);

                if (allocated != kart.Allocated)
                {
                    KartsView.EditItem(kart);
                    kart.Allocated = allocated;
                }
            }

            // Commits the last pending kart edit so the view regroups.
            KartsView.CommitEdit();
        }

        /// <summary>
        /// Item1 of each tuple is the kart id. Example: the row holds {3,7} and the result lists
        /// {7,9}. Kart 7 is kept, kart 9 is added and flagged allocated, and kart 3 is removed from
        /// the row and flagged unallocated. The later whole-list pass in OnResultChanged settles
        /// karts that are also held by another row.
        /// </summary>
        private void UpdateCompetitorKarts(
            CompetitorResultViewModel cvm,
            IEnumerable<Tuple<int, string, string>> allocatedKarts)
        {
            var currentKarts =
                cvm.Karts.Select(x => x.KartId)
                    .ToList();

            // With a null list this loop is skipped, so every kart the row currently holds is
            // treated as released below.
            if (allocatedKarts != null)
            foreach (var id in allocatedKarts.Select(x => x.Item1))
            {
                // Ids already on the row are dropped from currentKarts. Whatever remains
                // afterwards is the set the result no longer lists.
                if (!currentKarts.Contains(id))
                {
                    var sKart = Karts.FirstOrDefault(x => x.KartId == id);

                    // A kart that is not in Karts, or any kart while the row is marked
                    // KartUnassigned, is not added to the row.
                    if (sKart != null && !cvm.KartUnassigned)
                    {
                        cvm.Karts.Add(
                            new AllocatedKartViewModel
                            {
                                KartId = sKart.KartId,
                                Number = sKart.Number,
                                NumberBgColour = sKart.NumberBgColour,
                                NumberFgColour = sKart.NumberFgColour
                            });

                        KartsView.EditItem(sKart);
                        sKart.Allocated = true;
                    }
                }
                else
                {
                    currentKarts.Remove(id);
                }
            }

            // Karts the row had but the result no longer lists are removed from the row and
            // flagged unallocated. Ids with no matching kart are skipped.
            foreach (var kart in currentKarts.Select(
                id => Karts.FirstOrDefault(x => x.KartId == id))
                .Where(kart => kart != null))
            {
                var sk = cvm.Karts.FirstOrDefault(x => x.KartId == kart.KartId);
                if (sk != null)
                {
                    cvm.Karts.Remove(sk);
                }

                KartsView.EditItem(kart);
                kart.Allocated = false;
            }

            KartsView.CommitEdit();
        }

        private async Task OnArriveAndDriveRegistrationReceived(
            ArriveAndDriveRegReceived arriveAndDriveRegReceived)
        {
            await LoadCompetitors();
        }

        /// <summary>
        /// Lists only competitors with at least one unstarted run, so First below always finds a
        /// booking. Example: runs at 10:00 started and at 10:30 and 11:00 not started give
        /// NextRunStartTime 10:30 and "2 runs left".
        /// </summary>
        private async Task LoadCompetitors()
        {
            var response =
                await _timingServiceClient.GetEventCompetitors(_eventId, null);
            if (response.Success)
            {
                // Rebuilt only on success. A failed response keeps the previous registrations.
                _registrations.Clear();
                _registrations.AddRange(
                    response.Competitors.Where(
                        c => c.Runs != null && c.Runs.Any(x => !x.Started))
                        .Select(
                            c =>
                            {
                                var nextBooking =
                                    c.Runs.Where(x => !x.Started).OrderBy(x => x.StartTime).First();
                                return new CompetitorRegistrationViewModel
                                {
                                    EventCompetitorId = c.EventCompetitorId,
                                    CompetitorName = c.Name,
                                    BookingId = nextBooking.BookingId,
                                    NextRunStartTime = nextBooking.StartTime,
                                    NextRunDuration = nextBooking.Duration,
                                    BookingInfo =
                                        $"{c.Runs.Count(r => !r.Started)} runs left"
                                };
                            }));
            }
        }

        /// <summary>
        /// Example: arrive and drive running for another event gives Status "Not Running", Start
        /// and the not-timing overlay shown, CanStart following CanStartArriveAndDrive, and Stop
        /// hidden and disabled.
        /// </summary>
        private void OnArriveAndDriveSettingsChanged(
            ArriveAndDriveSettingsChanged ad)
        {
            Status = ad.ArriveAndDriveRunning && ad.CurrentEventId == _eventId ? "Running" : "Not Running";
            ShowStart =
                !ad.ArriveAndDriveRunning
                || ad.CurrentEventId != EventId;
            ShowNotTimingOverlay =
                !ad.ArriveAndDriveRunning
                || ad.CurrentEventId != EventId;
            CanStart = ShowStart && ad.CanStartArriveAndDrive;
            ShowStop =
                ad.ArriveAndDriveRunning && ad.CurrentEventId == _eventId;
            CanStop =
                ShowStop && ad.CanStopArriveAndDrive && ad.CurrentEventId == _eventId;
        }

        /// <summary>
        /// Falls back to 15 minutes when the event is not loaded or its default duration does not
        /// parse, and to the current time when no event start time is known.
        /// </summary>
        public void AddCompetitors()
        {
            //Default to 15 min if no duration or can't parse
            SessionDuration defaultRunDuration;
            if (_event == null || !SessionDuration.TryParse(_event.DefaultRunDuration, out defaultRunDuration))
                defaultRunDuration = SessionDuration.WithTime(15.Minutes());
            _addCompetitorViewModel.Show(_eventId, defaultRunDuration, _event?.StartTime ?? DateTime.Now);

        }

        /// <summary>
        /// Does not change NextDrivers itself. The queue refreshes when the service raises
        /// EventCompetitorQueueChanged for this event.
        /// </summary>
        public async Task AddToQueue(
            CompetitorRegistrationViewModel item)
        {
            var response =
                await _timingServiceClient.AddCompetitorToQueue(_eventId, item.EventCompetitorId,
                    item.BookingId);

            if (!response.Success)
            {
                ShowError(response.Error);
            }
        }

        /// <summary>
        /// Opens the edit flyout for the row under the current session. The kart passed is the
        /// row's first kart, or null when the row has none, because the ids are cast to nullable
        /// before FirstOrDefault.
        /// </summary>
        public async Task EditCompetitor(
            CompetitorResultViewModel item)
        {
            await
                _editCompetitorViewModel.Show(
                    _eventId,
                    _sessionId,
                    item.EventCompetitorId,
                    item.RaceCompetitorId,
                    item.CompetitorName,
                    item.RaceClassId,
                    item.Duration,
                    item.Karts.Select(x => (int?)x.KartId).FirstOrDefault(), 
                    _event.Championships);
        }

        /// <summary>
        /// The print callback groups the selected runs by session and sends one print request per
        /// session with that session's race competitor ids, sorted by number. Example: selected
        /// runs from sessions 4, 4 and 6 make two requests. The response of the last request is
        /// returned.
        /// </summary>
        public async Task ReprintRuns()
        {
            var po =
                       new ReprintRunsPrintOptionsViewModel(_timingServiceClient, _eventId);

            await _printOptionsFlyout.Show("Run", ReportTypeInfo.Result, true, po,
                                            async (pdf, copies) =>
                                            {
                                                var results = new List<PrintCompetitorResultArgs.Response>();
                                                foreach (var competitorRuns in
                                                    po.Runs.Where(x => x.Selected).Select(x => x.Item).ToLookup(
                                                        x => x.SessionId))
                                                {
                                                    var response =
                                                        await
                                                            _timingServiceClient.Reports.PrintCompetitorResult(
                                                                _eventId,
                                                                competitorRuns.Key,
                                                                competitorRuns.Select(x => x.RaceCompetitorId).ToArray(),
                                                                false,
                                                                CompetitorResultSort.Number,
                                                                pdf, copies);

                                                    results.Add(response);
                                                }

                                                return results.Last();
                                            });



        }
        /// <summary>
        /// Any exception thrown while showing the event flyout is caught here and not passed on to
        /// the caller.
        /// </summary>
        public async Task EditEvent()
        {
            try
            {
                await _editEventFlyout.Show(_eventId);
            }
            catch (Exception)
            {
            }
        }
    }
}
