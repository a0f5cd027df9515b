/*
 * Turns timing-engine events and race-control commands into driver notifications and keeps a flag
 * board in step with them. Each incoming event, and each Add, Show, Clear or Cancel call, hands
 * one change to NotificationList, which returns whether anything changed, which entities were
 * modified, and the first and second items to show. That result feeds UpdateDisplay. UpdateDisplay
 * saves the modified entities in their own NHibernate session, writes the pair to the board and
 * records it in _currentNotification. The automatic flag handlers read that record so they do not
 * add a type that is already on top. Entities are built in a short-lived NHibernate session that
 * is closed before saving, so a later save inserts new ones and merges ones already stored.
 */
using NHibernate;
using NHibernate.Linq;
using Newtonsoft.Json;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Infrastructure;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Timing.Engine.Model;
using RaceManagement.Timing.Engine.Notification;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;

namespace RaceManagement.Timing.Engine.Notification
{
    /// <summary>
    /// Drives the flag board from timing-engine events and marshal commands. NotificationList
    /// decides ordering and which items are shown. This class builds the notifications, saves the
    /// ones reported as modified, pushes the top two items to the display and publishes status and
    /// change events.
    /// </summary>
    public class NotificationService : INotificationService, IDisposable
    {
        /// <summary>
        /// The board itself. Its settings (Auto flags, override flags, ShowRunningTime,
        /// NumberColourOption and others) are read at the moment each event is handled, never
        /// cached, so a settings change applies from the next event on.
        /// </summary>
        readonly IDriverNotificationDisplay _display;
        /// <summary>
        /// The source of the six event streams subscribed in the constructor. This class only
        /// subscribes to it and never calls into it otherwise.
        /// </summary>
        readonly ITimingEngine _timingEngine;
        /// <summary>
        /// Every database touch opens a child resolution context and resolves a fresh ISession
        /// inside it. Both are disposed at the end of the using block, so no NHibernate session is
        /// kept between calls or shared between handlers.
        /// </summary>
        readonly IServiceLocator _serviceLocator;
        readonly ILogger _logger;
        readonly IInstrumentation _instrumentation;
        readonly ISystemTime _systemTime;
        /// <summary>
        /// The live ordered set of notifications. Each operation on it returns a tuple of changed
        /// flag, modified entities and the first and second items, which callers pass straight to
        /// UpdateDisplay.
        /// </summary>
        readonly NotificationList _notifications;
        /// <summary>
        /// Holds the type, first item and second item that the board last drew successfully. It
        /// stays null until the first successful draw. It is written only in UpdateDisplay, after
        /// ShowNotification returns. The automatic false start, red flag, last lap and chequered
        /// flag checks read Item1 from it.
        /// </summary>
        Tuple<DriverNotificationType, DriverNotificationItem, DriverNotificationItem> _currentNotification;
        /// <summary>
        /// Set only by OnSessionChanged, and null while no session is loaded. The result filter,
        /// the idle clock, the automatic flags and GetAllNotificationsForSession all read it
        /// without taking the lock.
        /// </summary>
        Session _currentSession;
        /// <summary>
        /// Guards the compare step and the database save inside UpdateDisplay. It is never held
        /// across an await, because C# does not allow await inside a lock block.
        /// </summary>
        readonly object _padlock = new object();
        /// <summary>
        /// Initial and maximum count of 1, so at most one UpdateDisplay runs at a time. A
        /// SemaphoreSlim is used because the display call is awaited while the gate is held, which
        /// a lock cannot span.
        /// </summary>
        readonly SemaphoreSlim _displayGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Publishes, after each successful draw, the shown type and the DisplayNumber tuples of
        /// the first and second items. An empty slot is published as null.
        /// </summary>
        readonly Subject<Tuple<DriverNotificationType, Tuple<string, string, string>, Tuple<string, string, string>>> _statusObservers = new Subject<Tuple<DriverNotificationType, Tuple<string, string, string>, Tuple<string, string, string>>>();
        /// <summary>
        /// Emits Unit when UpdateDisplay received a non-empty modified list, after
        /// SaveChangedNotifications has run for it.
        /// </summary>
        readonly Subject<Unit> _notificationsChangedObservers = new Subject<Unit>();
        /// <summary>
        /// Collects every subscription made in the constructor so Dispose can end them together.
        /// </summary>
        readonly List<IDisposable> _disposables = new List<IDisposable>();
        /// <summary>
        /// Item1 is Enabled and Item2 is CanEnable. It starts as null until the constructor pushes
        /// the first state.
        /// </summary>
        readonly BehaviorSubject<Tuple<bool, bool>> _displayEnabledSubscribers = new BehaviorSubject<Tuple<bool, bool>>(null);

        /// <summary>
        /// All dependencies and the list are assigned before any subscription is made, because a
        /// subscribed stream may deliver a value at once. Each Subscribe below gets an async
        /// lambda, which becomes an async void Action. Rx does not wait for the returned work, so a
        /// new event can start before the previous one finishes.
        /// </summary>
        public NotificationService(IDriverNotificationDisplay display, ITimingEngine timingEngine, IServiceLocator serviceLocator, ILogger logger, IInstrumentation instrumentation, ISystemTime systemTime)
        {
            _display = display;
            _timingEngine = timingEngine;
            _serviceLocator = serviceLocator;
            _logger = logger;
            _instrumentation = instrumentation;
            _systemTime = systemTime;
            // Hold time is read through a delegate, so a change on the display takes effect
            // without rebuilding the list.
            _notifications = new NotificationList(_systemTime, () => _display.HoldTime, _logger);

            // Every subscription below runs its handler on the task pool, so handlers for
            // different events can run at the same time. UpdateDisplay runs one call at a time.
            var scheduler = TaskPoolScheduler.Default;

            // Only passings where Item2 is true and the loop is the finish or the pit loop reach
            // NotificationList. All other loops are dropped here.
            _disposables.Add(_timingEngine.PassingAdded.SubscribeOn(scheduler).Where(x => x.Item2 && (x.Item1.Loop.IsFinish || x.Item1.Loop.IsPit)).Select(x => x.Item1).Subscribe(async p => await OnPassingReceived(p)));
            // Item2 of the SessionChanged value is the session passed on. It may be null, which
            // means unloading.
            _disposables.Add(_timingEngine.SessionChanged.SubscribeOn(scheduler).Subscribe(async x => await OnSessionChanged(x.Item2)));
            _disposables.Add(_timingEngine.RemainingDurationChanged.SubscribeOn(scheduler).Subscribe(async d => await OnRemainingDurationChanged(d)));
            // Only Item2, the new race state, is used. OnRaceStateChanged drops repeats of the
            // same state itself.
            _disposables.Add(_timingEngine.RaceStateChanged.SubscribeOn(scheduler).Subscribe(async rs => await OnRaceStateChanged(rs.Item2)));
            // The whole CurrentResult goes through. The session check is done in
            // OnRaceResultChanged rather than in a Where here.
            _disposables.Add(_timingEngine.ResultsChanged.SubscribeOn(scheduler).Subscribe(async r => await OnRaceResultChanged(r.Result)));
            // Each race-time value passes its ElapsedRunningTime to NotificationList, which
            // decides whether the board needs a redraw.
            _disposables.Add(_timingEngine.RaceTime.SubscribeOn(scheduler).Subscribe(async t => await OnRaceTimeChanged(t.ElapsedRunningTime)));

            // Null states and repeats of the same state are filtered out, so subscribers only see
            // real transitions.
            _disposables.Add(_display.State.Where(s => s != null).DistinctUntilChanged().SubscribeOn(scheduler).Subscribe(x => OnDisplayStateChanged()));
            // The clock is polled every 250 ms, but only while no session is loaded and the
            // display wants an idle clock. Because DistinctUntilChanged compares the formatted
            // local time, the board is written at most once per second, for example 14:03:07 then
            // 14:03:08.
            _disposables.Add(Observable.Interval(TimeSpan.FromMilliseconds(250), scheduler).Where(x => _currentSession == null && (_display?.ShowClockWhenIdle ?? false)).Select(t => DateTime.Now.ToString("HH:mm:ss")).DistinctUntilChanged(t => t).Subscribe(async m => await ShowCurrentTime(m)));
            // This seeds the BehaviorSubject with the real display state. Later subscribers
            // therefore get a pair instead of the null it was created with.
            OnDisplayStateChanged();
        }

        /// <summary>
        /// Read live from the display on each access. Filter uses it to decide whether entry 27 is
        /// included.
        /// </summary>
        public bool ShowKnob => _display.ShowKnob;

        /// <summary>
        /// A new array is built on every read, so a caller may change the result without affecting
        /// the display or later reads.
        /// </summary>
        public int[] Filter
        {
            get
            {
                // The display's filter is read once into a local, so the null check and the
                // ToArray use the same value even if the setting changes in between.
                var filter = _display.Filter;
                // Without a display filter, the default is 1 to 40. 27 is left out unless ShowKnob
                // is set, which gives 39 entries.
                return (filter ?? Enumerable.Range(1, 40).Where(x => ShowKnob || x != 27)).ToArray();
            }
        }

        /// <summary>
        /// The value carried by the State stream is ignored. Enabled and CanEnable are read fresh
        /// from the display each time, so subscribers get the current pair even if the state object
        /// holds older data.
        /// </summary>
        private void OnDisplayStateChanged()
        {
            using (_instrumentation.Instrument(nameof(OnDisplayStateChanged)))
            {
                // Pushing into the BehaviorSubject replaces its stored value, so anyone
                // subscribing later to DisplayStateChanged receives this pair first.
                _displayEnabledSubscribers.OnNext(Tuple.Create(_display.Enabled, _display.CanEnable));
            }
        }

        /// <summary>
        /// Handles each finish or pit passing that passed the constructor's filter.
        /// NotificationList uses it to update its items, and the board is redrawn only if
        /// NotificationList reports a change.
        /// </summary>
        private async Task OnPassingReceived(Passing passing)
        {
            using (_instrumentation.Instrument(nameof(OnPassingReceived)))
            {
                // A passing with no race competitor cannot be matched to any driver notification,
                // so it is dropped before logging or list work.
                if (passing.RaceCompetitor == null)
                    return;

                // PrimaryTimestamp.Item1 is logged so a passing can be tied to the timing data
                // when tracing board behaviour.
                _logger.DebugFormat("Handling PassingAdded Loop: {0} {1} [{2}]", passing.Loop.Code, passing.RaceCompetitor.NumberAndName, passing.PrimaryTimestamp.Item1);
                // When changed is false, UpdateDisplay is skipped entirely, so no save, no change
                // event and no display write happen for this passing.
                var (changed, modified, first, second) = _notifications.OnPassingReceived(passing);
                if (changed) await UpdateDisplay(modified, first, second);
            }
        }

        /// <summary>
        /// Public, so callers can switch sessions directly as well as through the SessionChanged
        /// subscription. Passing null unloads the current session and blanks the board and the info
        /// line.
        /// </summary>
        public async Task OnSessionChanged(Session session)
        {
            using (_instrumentation.Instrument(nameof(OnSessionChanged)))
            {
                try
                {
                    // _currentSession is set before the reload, so the result filter and the idle
                    // clock switch to the new session at once. For a short time they may see the
                    // new session while the list is still empty.
                    _currentSession = session;
                    // MaintainConnection is true only while a session is loaded, and goes false on
                    // unload.
                    _display.MaintainConnection = session != null;
                    // The old list is emptied before loading, so nothing from the previous session
                    // survives a switch or an unload.
                    _notifications.Clear();

                    // The database load and the display update run on a pool thread and are
                    // awaited. Any exception inside them comes back through this await and reaches
                    // the catch below.
                    await Task.Run(async () =>
                    {
                        // With no session, an empty set is loaded, which clears the board through
                        // the normal update path.
                        var notifications = session != null ? LoadNotificationsForSession(session.Id) : Enumerable.Empty<DriverNotification>();
                        // InitializeForSession returns no changed flag, so UpdateDisplay is always
                        // called here. UpdateDisplay still redraws only when the top pair differs
                        // from what was last drawn.
                        var (modified, first, second) = _notifications.InitializeForSession(notifications);
                        await UpdateDisplay(modified, first, second);

                        if (session == null)
                        {
                            // Forgetting the last duration stops ClearCurrentNotification from
                            // bringing back a countdown from a session that has ended. The empty
                            // string blanks the info line.
                            _lastDuration = null;
                            await ShowRemainingDuration("");
                        }
                    });
                    
                }
                catch (Exception ex)
                {
                    // The error is logged and not rethrown. _currentSession keeps the new value
                    // even when loading or drawing failed, so the board may show an empty list for
                    // a loaded session.
                    _logger.Error("Error handling session change", ex);
                }
            }
        }

        /// <summary>
        /// The last race state acted on. It starts at the enum's default value, so a first event
        /// with that value is treated as a repeat and ignored.
        /// </summary>
        RaceState _currentRaceState;

        /// <summary>
        /// Only FalseStart and RedFlag create notifications. Every other state is just recorded in
        /// _currentRaceState, so the next FalseStart or RedFlag after it counts as a new
        /// transition.
        /// </summary>
        private async Task OnRaceStateChanged(RaceState raceState)
        {
            using (_instrumentation.Instrument(nameof(OnRaceStateChanged)))
            {
                // Repeated events for the same race state are ignored, so automatic flags are not
                // added again.
                if (_currentRaceState == raceState)
                {
                    return;
                }
                _currentRaceState = raceState;

                try
                {
                    switch (raceState)
                    {
                        // Priority 10 matches the manual ShowFalseStart, so automatic and manual
                        // false starts rank alike in NotificationList.
                        case RaceState.FalseStart:
                            // The automatic false start needs AutoFalseStart to be on and is
                            // skipped while a false start is already the shown item.
                            if (_display.AutoFalseStart && (_currentNotification == null || _currentNotification.Item1 != DriverNotificationType.FalseStart))
                            {
                                // When no session is loaded, session id 0 is passed.
                                await AddNotification(nhSession => CreateGeneralNotification(nhSession, _currentSession?.Id ?? 0, DriverNotificationType.FalseStart, 10));
                            }
                            break;
                        // Priority 5 is the same value used by the manual ShowFlashingRedFlag and
                        // ShowStationaryRedFlag.
                        case RaceState.RedFlag:
                            // The red flag is added for every RedFlag state, with no display
                            // setting to turn it off. It is only skipped while a flashing red flag
                            // is already shown.
                            if (_currentNotification == null || _currentNotification.Item1 != DriverNotificationType.FlashingRedFlag)
                                await AddNotification(nhSession => CreateGeneralNotification(nhSession, _currentSession?.Id ?? 0, DriverNotificationType.FlashingRedFlag, 5));
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // _currentRaceState is already updated when this catch runs, so a failed add
                    // is not retried when the same state arrives again.
                    _logger.Error("Error updating driver notification display", ex);
                }
            }
        }

        /// <summary>
        /// Runs on every race-time tick. The TimeSpan is wrapped in a TimeStamp for
        /// NotificationList, and the board is touched only when NotificationList reports a change.
        /// </summary>
        private async Task OnRaceTimeChanged(TimeSpan raceTime)
        {
            var (changed, modified, first, second) = _notifications.OnRaceTimeChanged(new TimeStamp(raceTime)); 
            if (changed) await UpdateDisplay(modified, first, second);
        }

        /// <summary>
        /// Results belonging to an earlier or different session can still arrive after a switch.
        /// The id comparison keeps them from changing the loaded list.
        /// </summary>
        private async Task OnRaceResultChanged(CurrentResult result)
        {
            // Results from any session other than the loaded one are ignored.
            if (result.Session == null || _currentSession == null || result.Session.Id != _currentSession.Id)
                return;

            // From here the path matches the passing handler: redraw and save only when
            // NotificationList reports a change.
            var (changed, modified, first, second) = _notifications.OnCurrentResultChanged(result);
            if (changed) await UpdateDisplay(modified, first, second);
        }

        /// <summary>
        /// The conditions are checked again here, because the setting or the session can change
        /// between the interval poll and this call. ShowRunningTime must also be on, which the poll
        /// itself does not check.
        /// </summary>
        private async Task ShowCurrentTime(string time)
        {
            if (_display != null && _display.ShowRunningTime && _display.ShowClockWhenIdle && _currentSession == null)
            {
                // The clock uses the same info line and colour as the remaining-duration text, so
                // it simply overwrites that line while idle.
                await _display.ShowInfo(time, _display.InfoTextColour);
            }
        }

        /// <summary>
        /// Unlike the clock, this does not check for a loaded session. OnSessionChanged relies on
        /// that when it blanks the line with an empty string after unloading.
        /// </summary>
        private async Task ShowRemainingDuration(string duration)
        {
            if (_display != null && _display.ShowRunningTime)
            {
                await _display.ShowInfo(duration, _display.InfoTextColour);
            }
        }

        /// <summary>
        /// The last remaining duration seen, so ClearCurrentNotification can put the countdown back
        /// after free text is cleared. It is null before the first duration arrives and after a
        /// session is unloaded.
        /// </summary>
        private Duration? _lastDuration = null;

        /// <summary>
        /// Public and also called again by ClearCurrentNotification with the stored duration. When
        /// that stored value is LAST LAP or RACE END, the flag checks below run again against the
        /// current board state.
        /// </summary>
        public async Task OnRemainingDurationChanged(Duration duration)
        {
            using (_instrumentation.Instrument(nameof(OnRemainingDurationChanged)))
            {
                try
                {
                    _logger.DebugFormat("Handling RemainingDurationChanged {0}", duration.FormattedValue);
                    // Stored before the switch and before any display call, so the value is kept
                    // for a later restore even if adding a flag or drawing the info line throws.
                    _lastDuration = duration;
                    // Only the exact strings "LAST LAP" and "RACE END" trigger flags. Every other
                    // value just updates the info line below.
                    switch (duration.FormattedValue)
                    {
                        case "LAST LAP":
                            // Skipped when there is no display, when AutoLastLap is off, or when
                            // last lap is already the shown item. The last case stops repeated
                            // LAST LAP values from adding duplicates.
                            if (_display != null && _display.AutoLastLap && (_currentNotification == null || _currentNotification.Item1 != DriverNotificationType.LastLap))
                            {
                                // Whether last lap is shown at once or queued depends on
                                // LastLapOverridesWarnings; see ShowFinalLap.
                                await ShowFinalLap(_currentSession?.Id ?? 0, true, _display.LastLapOverridesWarnings);
                            }
                            break;
                        case "RACE END":
                            if (_display != null && _display.AutoChequeredFlag)
                            {
                                // The automatic chequered flag is only raised while the session is
                                // neither ResultConfirmed nor NotStarted, and not when it is already
                                // showing.
                                if (_currentSession != null && _currentSession.Status != RaceStatus.ResultConfirmed && _currentSession.Status != RaceStatus.NotStarted && (_currentNotification == null || _currentNotification.Item1 != DriverNotificationType.ChequeredFlag))
                                {
                                    // _currentSession is known to be non-null here, so the id is
                                    // the loaded session's. automatic is passed as true, which
                                    // CreateGeneralNotification stores in IsAutomatic.
                                    await ShowChequeredFlag(_currentSession?.Id ?? 0, true, _display.ChequeredFlagOverridesWarnings);
                                }
                            }
                            else if (_currentNotification == null || _currentNotification.Item1 == DriverNotificationType.LastLap)
                            {
                                // This branch is reached only when AutoChequeredFlag is off or
                                // there is no display. RACE END then removes last lap when the
                                // board shows nothing or shows last lap on top, leaving any other
                                // top item alone.
                                await ClearFinalLap(_currentSession?.Id ?? 0);
                            }
                            break;
                    }
                    // This runs for every duration, including the two special strings, so the info
                    // line always shows the latest value.
                    await ShowRemainingDuration(duration.FormattedValue);
                }
                catch (Exception ex)
                {
                    // Logged and not rethrown. If the failure happened before the info line was
                    // written, that line keeps its previous text.
                    _logger.Error("Error updating driver notification display", ex);
                }
            }
        }

        /// <summary>
        /// Takes one result from NotificationList. Every entity in modified is saved, the two items
        /// are drawn when they differ from the last drawn pair, and listeners are told. All redraws
        /// go through this method.
        /// </summary>
        private async Task UpdateDisplay(List<DriverNotification> modified, DriverNotificationItem first, DriverNotificationItem second)
        {
            // Task-pool callbacks can overlap. The gate lets one update at a time compare, save,
            // draw and record its pair, so the recorded pair is the one the board last drew. The
            // lock still serialises the comparison and the database save.
            await _displayGate.WaitAsync();
            try
            {
                // Worked case: last drawn pair (A, B) and new pair (A, B) gives false. New pair
                // (B, null) gives true. The comparison is by reference, because != on class items
                // compares references unless their type overloads the operator.
                bool shouldUpdate = false;
                lock (_padlock)
                {
                    // Redraw only when the top pair differs from what was last shown successfully.
                    // Repeated events that leave the top pair unchanged then cost no display write.
                    shouldUpdate = _currentNotification == null || _currentNotification.Item2 != first || _currentNotification.Item3 != second;
                    // The save is a blocking database call made while both the gate and the lock
                    // are held. Every other update waits until it finishes.
                    if (modified.Any())
                        SaveChangedNotifications(modified);
                }

                // Change listeners are told once the save has run, before the display write, so they
                // hear about it even if the display call fails.
                if (modified.Any()) _notificationsChangedObservers.OnNext(Unit.Default);
                if (shouldUpdate)
                {

                    // The type shown comes from first only. When first is null, the board receives
                    // None even if a second item exists.
                    var toShow = Tuple.Create(first?.NotificationType ?? DriverNotificationType.None, first, second);
                    // Message choice, traced: first with text "Pit" gives "Pit". No first, and a
                    // second with text "Box", gives "Box". Neither gives an empty string. A null
                    // NotificationMessage on an existing first item is passed through as null.
                    var msg = first != null ? first.NotificationMessage : second != null ? second.NotificationMessage : string.Empty;


                    try
                    {
                        // DisplayNumber is evaluated for each slot. An empty slot passes null, so
                        // the board gets two possibly null number tuples plus the message.
                        await _display.ShowNotification(toShow.Item1, first?.DisplayNumber(), second?.DisplayNumber(),msg);
                        // This is recorded only after ShowNotification returns. If the display throws,
                        // the next update still sees a difference and tries again.
                        _currentNotification = toShow;
                        // Status subscribers hear only about draws that succeeded. They receive
                        // the same number tuples that were sent to the board.
                        _statusObservers.OnNext(Tuple.Create(toShow.Item1, first?.DisplayNumber(), second?.DisplayNumber()));
                    }
                    catch (Exception ex)
                    {
                        // A failed draw is logged at Info level and swallowed. The caller
                        // continues as if the update finished, and only the next update retries
                        // the draw.
                        _logger.Info("Failed to show notification. " + ex);
                    }


                    if (modified.Any()) _notificationsChangedObservers.OnNext(Unit.Default);
                }
            }
            finally
            {
                // The gate is released in finally, so an exception anywhere above cannot leave it
                // held and block every later update.
                _displayGate.Release();
            }
        }

        /// <summary>
        /// Saves the whole batch in one child context, one NHibernate session and one transaction,
        /// with a single commit. Exceptions are logged and swallowed, so UpdateDisplay still goes
        /// on to draw even if nothing was stored.
        /// </summary>
        private void SaveChangedNotifications(List<DriverNotification> modified)
        {
            try
            {
                using (var childContext = _serviceLocator.CreateResolutionContext())
                using (var session = childContext.Resolve<ISession>())
                using (var t = session.BeginTransactionEx())
                {
                    // NHibernate's Merge copies the entity's state onto a persistent instance and
                    // returns that instance. The object in modified itself stays detached, and the
                    // returned copy is not kept here.
                    foreach (var n in modified)
                    {
                        // Id 0 marks an entity that has never been stored, so Save inserts it and
                        // assigns an id. Anything else was loaded in another NHibernate session
                        // and is merged back in.
                        if (n.Id == 0)
                            session.Save(n);
                        else
                            session.Merge(n);
                    }
                    // Commit flushes the queued inserts and merged changes to the database. An
                    // exception here skips the rest of the using block and lands in the catch.
                    t.Commit();
                }
            }
            catch (Exception ex)
            {
                // The ids of every entity in the batch are logged with the exception, so the
                // notifications that failed to save can be found.
                _logger.Error("Failed to update notifications [" + string.Join("", modified.Select(x => x.Id)) + "]", ex);
            }
        }

        /// <summary>
        /// AsNotification turns each live list item into a DriverNotification. Because the result
        /// is a fresh List, later changes to the live set do not show up in a list already
        /// returned.
        /// </summary>
        public IReadOnlyCollection<DriverNotification> AllNotifications
        {
            // Each call returns a new list of converted items, so callers cannot change the live
            // set.
            get { return _notifications.AllNotifications.Select(x => x.AsNotification()).ToList(); }
        }

        /// <summary>
        /// The result comes either from memory or from a new database query, depending on whether
        /// sessionid matches the loaded session at the time of the call.
        /// </summary>
        public IEnumerable<DriverNotification> GetAllNotificationsForSession(int sessionid)
        {
            // Session id 0 means no session. It returns empty without touching the database.
            if (sessionid == 0) return Enumerable.Empty<DriverNotification>();

            using (_instrumentation.Instrument(nameof(GetAllNotificationsForSession)))
            {
                // The loaded session is served from memory, including changes that have not been
                // saved yet.
                if (_currentSession != null && _currentSession.Id == sessionid)
                    return AllNotifications;

                // Get any previous notifications for this session
                return LoadNotificationsForSession(sessionid);
            }
        }

        /// <summary>
        /// Runs two queued queries in one NHibernate session. The first query's results are never
        /// used directly. Loading them fills the session's identity map with competitors, event
        /// competitors, competitors, classes and groups, so the notifications from the second query
        /// reuse those objects instead of issuing lazy loads.
        /// </summary>
        private IEnumerable<DriverNotification> LoadNotificationsForSession(int sessionid)
        {
            using (var childContext = _serviceLocator.CreateResolutionContext())
            using (var nhSession = childContext.Resolve<ISession>())
            using (var t = nhSession.BeginTransactionEx())
            {
                // Load up the race competitors first to avoid further queries
                nhSession.Query<SpecificDriverNotification>()
                    .Fetch(x => x.RaceCompetitor)
                    .ThenFetch(x => x.EventCompetitor)
                    .ThenFetch(x => x.Competitor)
                    .ThenFetch(x => x.RaceClass)
                    .Fetch(x => x.RaceCompetitor)
                    .ThenFetch(x => x.EventCompetitor)
                    .ThenFetch(x => x.Group)
                    .Where(x => x.Session.Id == sessionid)
                    .ToFuture();
                
                // Load up the notifications
                var notificationsQuery = nhSession.Query<DriverNotification>();
                
                // Fetch(Session) joins the session row eagerly, so notification.Session can be
                // read after this NHibernate session is disposed.
                var notifications = notificationsQuery
                    .Fetch(x => x.Session)
                    .Where(n => n.Session.Id == sessionid)
                    .ToFuture();
                // Enumerating runs both futures in one round trip.
                var notificationList = notifications.ToList();

                // Load up the karts
                foreach (var notification in notificationList)
                {
                    // Owner-driver competitors and general notifications need no kart data.
                    if (!(notification is SpecificDriverNotification sN) || sN.RaceCompetitor.IsOwnerDriver)
                        continue;

                    // Touching Karts loads the lazy collection while the NHibernate session is
                    // still open, so callers can read it after the session is disposed.
                    sN.RaceCompetitor.Karts.LastOrDefault();
                }

                // The transaction only reads. Committing just closes it normally.
                t.Commit();
                // The list is already built and the entities are detached once the session closes.
                // Only what was fetched above, plus the Karts touched in the loop, can be read
                // safely afterwards.
                return notificationList;
            }
        }

        /// <summary>
        /// Without a display, this falls back to 2000.
        /// </summary>
        public int HoldTime => _display?.HoldTime ?? 2000;
        /// <summary>
        /// A plain Subject, so a late subscriber sees only draws made after it subscribed, never
        /// the current one.
        /// </summary>
        public IObservable<Tuple<DriverNotificationType, Tuple<string, string, string>, Tuple<string, string, string>>> CurrentStatus => _statusObservers;
        /// <summary>
        /// Also a plain Subject with no replay. It carries no payload, so listeners reload the data
        /// through AllNotifications or GetAllNotificationsForSession.
        /// </summary>
        public IObservable<Unit> NotificationsChanged => _notificationsChangedObservers;
        /// <summary>
        /// Backed by a BehaviorSubject, so each new subscriber is sent the latest Enabled and
        /// CanEnable pair at once.
        /// </summary>
        public IObservable<Tuple<bool, bool>> DisplayStateChanged => _displayEnabledSubscribers;

        /// <summary>
        /// Warnings use priority 50, penalties 40, black flag, drive-through and investigation 10.
        /// NotificationList orders by these values.
        /// </summary>
        public async Task AddContactWarning(int sessionId, int raceCompetitorId, string competitorNumber, string message)
        {
            // sessionId is used as given. A wrong id leaves notification.Session null, because
            // NHibernate's Get returns null when no row has that id.
            using (_instrumentation.Instrument(nameof(AddContactWarning)))
            {
                // If the competitor id does not resolve, an unspecific notification carrying only
                // competitorNumber is created instead.
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.Contact, 50, message));
            }
        }

        /// <summary>
        /// Kerbs warning at priority 50, built the same way as the contact warning.
        /// </summary>
        public async Task AddKerbWarning(int sessionId, int raceCompetitorId, string competitorNumber, string message)
        {
            using (_instrumentation.Instrument(nameof(AddKerbWarning)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.Kerbs, 50, message));
            }
        }

        /// <summary>
        /// Flags warning at priority 50. Like every Add method, nothing is stored until
        /// NotificationList reports the entity as modified.
        /// </summary>
        public async Task AddFlagsWarning(int sessionId, int raceCompetitorId, string competitorNumber, string message)
        {
            using (_instrumentation.Instrument(nameof(AddFlagsWarning)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.Flags, 50, message));
            }
        }

        /// <summary>
        /// Track limits warning at priority 50.
        /// </summary>
        public async Task AddTrackLimitsWarning(int sessionId, int raceCompetitorId, string competitorNumber, string message)
        {
            using (_instrumentation.Instrument(nameof(AddTrackLimitsWarning)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.TrackLimits, 50, message));
            }
        }

        /// <summary>
        /// Cones warning at priority 50.
        /// </summary>
        public async Task AddConeWarning(int sessionId, int raceCompetitorId, string competitorNumber, string message)
        {
            using (_instrumentation.Instrument(nameof(AddConeWarning)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.Cones, 50, message));
            }
        }

        /// <summary>
        /// OTY warning at priority 50.
        /// </summary>
        public async Task AddOtyWarning(int sessionId, int raceCompetitorId, string competitorNumber, string message)
        {
            using (_instrumentation.Instrument(nameof(AddOtyWarning)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.OTY, 50, message));
            }
        }

        /// <summary>
        /// The general warning has type Warning at priority 50, the same rank as the specific
        /// warning kinds.
        /// </summary>
        public async Task AddGeneralWarning(int sessionId, int raceCompetitorId, string competitorNumber, string message)
        {
            using (_instrumentation.Instrument(nameof(AddGeneralWarning)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.Warning, 50, message));
            }
        }

        /// <summary>
        /// Contact penalty at priority 40, one of the penalty-level values.
        /// </summary>
        public async Task AddContactPenalty(int sessionId, int raceCompetitorId, string competitorNumber, string message)
        {
            using (_instrumentation.Instrument(nameof(AddContactPenalty)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.ContactPenalty, 40, message));
            }
        }

        /// <summary>
        /// Kerb penalty at priority 40.
        /// </summary>
        public async Task AddKerbPenalty(int sessionId, int raceCompetitorId, string competitorNumber, string message)
        {
            using (_instrumentation.Instrument(nameof(AddKerbPenalty)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.KerbPenalty, 40, message));
            }
        }

        /// <summary>
        /// Cone penalty at priority 40.
        /// </summary>
        public async Task AddConePenalty(int sessionId, int raceCompetitorId, string competitorNumber, string message)
        {
            using (_instrumentation.Instrument(nameof(AddConePenalty)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.ConePenalty, 40, message));
            }
        }

        /// <summary>
        /// General penalty, type Penalty, at priority 40.
        /// </summary>
        public async Task AddGeneralPenalty(int sessionId, int raceCompetitorId, string competitorNumber, string message)
        {
            using (_instrumentation.Instrument(nameof(AddGeneralPenalty)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.Penalty, 40, message));
            }
        }

        /// <summary>
        /// Mechanical uses priority 15, a value shared with the slow-down and formation flags and
        /// used by no other specific notification.
        /// </summary>
        public async Task AddMechanical(int sessionId, int raceCompetitorId, string competitorNumber, string message)
        {
            using (_instrumentation.Instrument(nameof(AddMechanical)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.Mechanical, 15, message));
            }
        }

        /// <summary>
        /// Knob uses warning priority 50. Whether the Knob entry appears in the default Filter
        /// depends on ShowKnob.
        /// </summary>
        public async Task AddKnob(int sessionId, int raceCompetitorId, string competitorNumber, string message)
        {
            using (_instrumentation.Instrument(nameof(AddKnob)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.Knob, 50, message));
            }
        }

        /// <summary>
        /// Visor at priority 50.
        /// </summary>
        public async Task AddVisor(int sessionId, int raceCompetitorId, string competitorNumber, string message)
        {
            using (_instrumentation.Instrument(nameof(AddVisor)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.Visor, 50, message));
            }
        }

        /// <summary>
        /// Black flag at priority 10, the same value as drive-through, under-investigation, false
        /// start and the start lights.
        /// </summary>
        public async Task AddBlackFlag(int sessionId, int raceCompetitorId, string competitorNumber, string message)
        {
            using (_instrumentation.Instrument(nameof(AddBlackFlag)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.BlackFlag, 10, message));
            }
        }

        /// <summary>
        /// The free text parameter is named comment here, but it is stored as NotificationMessage
        /// just like message in the warning methods.
        /// </summary>
        public async Task AddDriveThrough(int sessionId, int raceCompetitorId, string competitorNumber, string comment)
        {
            using (_instrumentation.Instrument(nameof(AddDriveThrough)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.DriveThrough, 10, comment));
            }
        }

        /// <summary>
        /// Under investigation at priority 10.
        /// </summary>
        public async Task AddUnderInvestigation(int sessionId, int raceCompetitorId, string competitorNumber, string comment)
        {
            using (_instrumentation.Instrument(nameof(AddUnderInvestigation)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.UnderInvestigation, 10, comment));
            }
        }

        /// <summary>
        /// Blocking at priority 40. The methods from here to AddFiveSecPenalty all use 40, except
        /// Service.
        /// </summary>
        public async Task AddBlocking(int sessionId, int raceCompetitorId, string competitorNumber, string comment)
        {
            using (_instrumentation.Instrument(nameof(AddBlocking)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.Blocking, 40, comment));
            }
        }

        /// <summary>
        /// Calm down at priority 40.
        /// </summary>
        public async Task AddCalmDown(int sessionId, int raceCompetitorId, string competitorNumber, string comment)
        {
            using (_instrumentation.Instrument(nameof(AddCalmDown)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.CalmDown, 40, comment));
            }
        }

        /// <summary>
        /// No further action at priority 40. It adds a new notification of its own and does not
        /// remove earlier ones for the competitor.
        /// </summary>
        public async Task AddNoFurtherAction(int sessionId, int raceCompetitorId, string competitorNumber, string comment)
        {
            using (_instrumentation.Instrument(nameof(AddNoFurtherAction)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.NoFurtherAction, 40, comment));
            }
        }

        /// <summary>
        /// Pedals at priority 40.
        /// </summary>
        public async Task AddPedals(int sessionId, int raceCompetitorId, string competitorNumber, string comment)
        {
            using (_instrumentation.Instrument(nameof(AddPedals)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.Pedals, 40, comment));
            }
        }

        /// <summary>
        /// Weaving at priority 40.
        /// </summary>
        public async Task AddWeaving(int sessionId, int raceCompetitorId, string competitorNumber, string comment)
        {
            using (_instrumentation.Instrument(nameof(AddWeaving)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.Weaving, 40, comment));
            }
        }

        /// <summary>
        /// Abc at priority 40.
        /// </summary>
        public async Task AddAbc(int sessionId, int raceCompetitorId, string competitorNumber, string comment)
        {
            using (_instrumentation.Instrument(nameof(AddAbc)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.Abc, 40, comment));
            }
        }

        /// <summary>
        /// Come in at priority 40.
        /// </summary>
        public async Task AddComeIn(int sessionId, int raceCompetitorId, string competitorNumber, string comment)
        {
            using (_instrumentation.Instrument(nameof(AddComeIn)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.ComeIn, 40, comment));
            }
        }

        /// <summary>
        /// Unlike its neighbours, this method has no Add prefix. It adds a Service notification at
        /// priority 20.
        /// </summary>
        public async Task Service(int sessionId, int raceCompetitorId, string competitorNumber, string comment)
        {
            using (_instrumentation.Instrument(nameof(Service)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.Service, 20, comment));
            }
        }

        /// <summary>
        /// No bumping at priority 40.
        /// </summary>
        public async Task AddNoBumping(int sessionId, int raceCompetitorId, string competitorNumber, string comment)
        {
            using (_instrumentation.Instrument(nameof(AddNoBumping)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.NoBumping, 40, comment));
            }
        }

        /// <summary>
        /// TxFail at priority 40.
        /// </summary>
        public async Task AddTxFail(int sessionId, int raceCompetitorId, string competitorNumber, string comment)
        {
            using (_instrumentation.Instrument(nameof(AddTxFail)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.TxFail, 40, comment));
            }
        }

        /// <summary>
        /// Three-second penalty at priority 40, type PenaltyThreeSeconds.
        /// </summary>
        public async Task AddThreeSecPenalty(int sessionId, int raceCompetitorId, string competitorNumber, string comment)
        {
            using (_instrumentation.Instrument(nameof(AddThreeSecPenalty)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.PenaltyThreeSeconds, 40, comment));
            }
        }

        /// <summary>
        /// Five-second penalty at priority 40, type PenaltyFiveSeconds.
        /// </summary>
        public async Task AddFiveSecPenalty(int sessionId, int raceCompetitorId, string competitorNumber, string comment)
        {
            using (_instrumentation.Instrument(nameof(AddFiveSecPenalty)))
            {
                await AddNotification(nhSession => CreateSpecificDriverNotification(nhSession, sessionId, raceCompetitorId, competitorNumber, DriverNotificationType.PenaltyFiveSeconds, 40, comment));
            }
        }

        /// <summary>
        /// ShowText is the only notification type ClearCurrentNotification checks when deciding
        /// whether to put the countdown back.
        /// </summary>
        public async Task ShowText(string comment)
        {
            using (_instrumentation.Instrument(nameof(ShowText)))
            {
                // Free text is not tied to a session: it always uses session id 0 and priority 99.
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, 0, DriverNotificationType.ShowText, 99, comment));
            }
        }

        /// <summary>
        /// The flashing and stationary green flags both use priority 30, the same as CikMoveOver.
        /// </summary>
        public async Task ShowFlashingGreenFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowFlashingGreenFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.FlashingGreenFlag, 30));
            }
        }

        public async Task ShowStationaryGreenFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowStationaryGreenFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.StationaryGreenFlag, 30));
            }
        }

        /// <summary>
        /// Both yellow flags use priority 20, the same as the fuel bay, slow board and clear grid
        /// notifications.
        /// </summary>
        public async Task ShowStationaryYellowFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowStationaryYellowFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.StationaryYellowFlag, 20));
            }
        }

        public async Task ShowFlashingYellowFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowFlashingYellowFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.FlashingYellowFlag, 20));
            }
        }

        /// <summary>
        /// Red flags use priority 5. Only an immediate chequered flag or last lap, at 1, has a
        /// smaller value.
        /// </summary>
        public async Task ShowFlashingRedFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowFlashingRedFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.FlashingRedFlag, 5));
            }
        }

        public async Task ShowStationaryRedFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowStationaryRedFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.StationaryRedFlag, 5));
            }
        }

        /// <summary>
        /// The manual false start uses the same type and priority as the automatic one raised in
        /// OnRaceStateChanged, but it skips that handler's AutoFalseStart and already-shown checks.
        /// </summary>
        public async Task ShowFalseStart(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowFalseStart)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.FalseStart, 10));
            }
        }

        /// <summary>
        /// The blue and white flags, flashing and stationary, all use priority 35.
        /// </summary>
        public async Task ShowFlashingBlueFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowFlashingBlueFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.FlashingBlueFlag, 35));
            }
        }

        public async Task ShowStationaryBlueFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowStationaryBlueFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.StationaryBlueFlag, 35));
            }
        }

        public async Task ShowFlashingWhiteFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowFlashingWhiteFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.FlashingWhiteFlag, 35));
            }
        }

        public async Task ShowStationaryWhiteFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowStationaryWhiteFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.StationaryWhiteFlag, 35));
            }
        }

        /// <summary>
        /// Slippery uses priority 21, one step from the yellow flags' 20.
        /// </summary>
        public async Task ShowSlipperyFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowSlipperyFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.SlipperyFlag, 21));
            }
        }

        /// <summary>
        /// Called by OnRemainingDurationChanged with automatic true, and by marshal commands with
        /// their own choice for both flags.
        /// </summary>
        public async Task ShowChequeredFlag(int sessionId, bool automatic, bool showImmediately)
        {
            using (_instrumentation.Instrument(nameof(ShowChequeredFlag)))
            {
                // Priority is 1 to show at once or 999 to queue behind everything else. These are
                // the smallest and largest values used in this class.
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.ChequeredFlag, showImmediately ? 1 : 999, automatic: automatic));
            }
        }

        /// <summary>
        /// Battenburg uses priority 8, between the red flags' 5 and the start lights' 10.
        /// </summary>
        public async Task ShowBattenburgFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowBattenburgFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.BattenburgFlag, 8));
            }
        }

        /// <summary>
        /// The red lights, green lights, CIK start lights and CIK start abort notifications all use
        /// priority 10.
        /// </summary>
        public async Task ShowRedLights(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowRedLights)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.RedLights, 10));
            }
        }

        public async Task ShowGreenLights(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowGreenLights)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.GreenLights, 10));
            }
        }

        public async Task ShowCikStartLights(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowCikStartLights)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.CikStartLights, 10));
            }
        }

        public async Task ShowCikStartAbort(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowCikStartAbort)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.CikStartAbort, 10));
            }
        }

        /// <summary>
        /// IsAutomatic records whether the last lap came from the remaining-duration handler or
        /// from a direct call.
        /// </summary>
        public async Task ShowFinalLap(int sessionId, bool automatic, bool showImmediately)
        {
            using (_instrumentation.Instrument(nameof(ShowFinalLap)))
            {
                // Same 1 or 999 choice as the chequered flag, driven by LastLapOverridesWarnings
                // when automatic.
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.LastLap, showImmediately ? 1 : 999,  automatic: automatic));
            }
        }

        /// <summary>
        /// The pole driver slow down, slow down, stay in formation, engines off and start engines
        /// flags all use priority 15.
        /// </summary>
        public async Task ShowPoleDriverSlowDownFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowPoleDriverSlowDownFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.PoleDriverSlowDown, 15));
            }
        }

        public async Task ShowSlowDownFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowSlowDownFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.SlowDown, 15));
            }
        }

        public async Task ShowStayInFormationFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowStayInFormationFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.StayInFormation, 15));
            }
        }

        public async Task ShowEnginesOffFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowEnginesOffFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.EnginesOff, 15));
            }
        }

        public async Task ShowStartEnginesFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowStartEnginesFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.StartEngines, 15));
            }
        }

        /// <summary>
        /// CIK move over uses priority 30, the same as the green flags.
        /// </summary>
        public async Task ShowCikMoveOverFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowCikMoveOverFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.CikMoveOver, 30));
            }
        }

        /// <summary>
        /// Fuel bay open and closed are separate types at priority 20, so clearing one leaves the
        /// other in place.
        /// </summary>
        public async Task ShowFuelBayOpen(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowFuelBayOpen)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.FuelBayOpen, 20));
            }
        }

        public async Task ShowFuelBayClosed(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowFuelBayClosed)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.FuelBayClosed, 20));
            }
        }

        /// <summary>
        /// National flag at priority 15.
        /// </summary>
        public async Task ShowNationalFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowNationalFlag)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.NationalFlag, 15));
            }
        }

        /// <summary>
        /// Slow board at priority 20.
        /// </summary>
        public async Task ShowSlowBoard(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowSlowBoard)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.SlowBoard, 20));
            }
        }

        /// <summary>
        /// Clear grid at priority 20. Its matching clear method is ClearClearGrid.
        /// </summary>
        public async Task ShowClearGrid(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ShowClearGrid)))
            {
                await AddNotification(nhSession => CreateGeneralNotification(nhSession, sessionId, DriverNotificationType.ClearGrid, 20));
            }
        }

        /// <summary>
        /// The sessionId parameter is not used by this method or by any Clear method below. Each
        /// clears by notification type alone, whatever session the matching items belong to.
        /// </summary>
        public async Task ClearStationaryYellowFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearStationaryYellowFlag)))
            {
                await ClearNotification(DriverNotificationType.StationaryYellowFlag);
            }
        }

        public async Task ClearFlashingYellowFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearFlashingYellowFlag)))
            {
                await ClearNotification(DriverNotificationType.FlashingYellowFlag);
            }
        }

        /// <summary>
        /// The flashing and stationary variants are different types, so clearing one leaves the
        /// other on the board.
        /// </summary>
        public async Task ClearFlashingGreenFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearFlashingGreenFlag)))
            {
                await ClearNotification(DriverNotificationType.FlashingGreenFlag);
            }
        }

        public async Task ClearStationaryGreenFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearStationaryGreenFlag)))
            {
                await ClearNotification(DriverNotificationType.StationaryGreenFlag);
            }
        }

        public async Task ClearFlashingBlueFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearFlashingBlueFlag)))
            {
                await ClearNotification(DriverNotificationType.FlashingBlueFlag);
            }
        }

        public async Task ClearStationaryBlueFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearStationaryBlueFlag)))
            {
                await ClearNotification(DriverNotificationType.StationaryBlueFlag);
            }
        }

        public async Task ClearFlashingWhiteFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearFlashingWhiteFlag)))
            {
                await ClearNotification(DriverNotificationType.FlashingWhiteFlag);
            }
        }

        public async Task ClearStationaryWhiteFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearStationaryWhiteFlag)))
            {
                await ClearNotification(DriverNotificationType.StationaryWhiteFlag);
            }
        }

        public async Task ClearBattenburgFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearBattenburgFlag)))
            {
                await ClearNotification(DriverNotificationType.BattenburgFlag);
            }
        }

        public async Task ClearSlipperyFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearSlipperyFlag)))
            {
                await ClearNotification(DriverNotificationType.SlipperyFlag);
            }
        }

        /// <summary>
        /// Removes the chequered flag whether it was raised automatically or by hand, since only
        /// the type is matched.
        /// </summary>
        public async Task ClearChequeredFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearChequeredFlag)))
            {
                await ClearNotification(DriverNotificationType.ChequeredFlag);
            }
        }

        public async Task ClearRedLights(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearRedLights)))
            {
                await ClearNotification(DriverNotificationType.RedLights);
            }
        }

        public async Task ClearCikStartLights(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearCikStartLights)))
            {
                await ClearNotification(DriverNotificationType.CikStartLights);
            }
        }

        public async Task ClearCikStartAbort(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearCikStartAbort)))
            {
                await ClearNotification(DriverNotificationType.CikStartAbort);
            }
        }

        public async Task ClearFlashingRedFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearFlashingRedFlag)))
            {
                await ClearNotification(DriverNotificationType.FlashingRedFlag);
            }
        }

        public async Task ClearStationaryRedFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearStationaryRedFlag)))
            {
                await ClearNotification(DriverNotificationType.StationaryRedFlag);
            }
        }

        public async Task ClearGreenLights(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearGreenLights)))
            {
                await ClearNotification(DriverNotificationType.GreenLights);
            }
        }

        /// <summary>
        /// This is the method OnRemainingDurationChanged calls when RACE END arrives with the
        /// automatic chequered flag off.
        /// </summary>
        public async Task ClearFinalLap(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearFinalLap)))
            {
                await ClearNotification(DriverNotificationType.LastLap);
            }
        }

        /// <summary>
        /// Clearing the false start does not reset _currentRaceState, so a repeated FalseStart
        /// state still does not add it again.
        /// </summary>
        public async Task ClearFalseStart(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearFalseStart)))
            {
                await ClearNotification(DriverNotificationType.FalseStart);
            }
        }

        public async Task ClearPoleDriverSlowDown(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearPoleDriverSlowDown)))
            {
                await ClearNotification(DriverNotificationType.PoleDriverSlowDown);
            }
        }

        public async Task ClearSlowDown(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearSlowDown)))
            {
                await ClearNotification(DriverNotificationType.SlowDown);
            }
        }

        public async Task ClearStayInFormation(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearStayInFormation)))
            {
                await ClearNotification(DriverNotificationType.StayInFormation);
            }
        }

        public async Task ClearEnginesOff(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearEnginesOff)))
            {
                await ClearNotification(DriverNotificationType.EnginesOff);
            }
        }

        public async Task ClearStartEngines(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearStartEngines)))
            {
                await ClearNotification(DriverNotificationType.StartEngines);
            }
        }

        public async Task ClearCikMoveOver(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearCikMoveOver)))
            {
                await ClearNotification(DriverNotificationType.CikMoveOver);
            }
        }

        public async Task ClearFuelBayOpen(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearFuelBayOpen)))
            {
                await ClearNotification(DriverNotificationType.FuelBayOpen);
            }
        }

        public async Task ClearFuelBayClosed(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearFuelBayClosed)))
            {
                await ClearNotification(DriverNotificationType.FuelBayClosed);
            }
        }

        public async Task ClearNationalFlag(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearNationalFlag)))
            {
                await ClearNotification(DriverNotificationType.NationalFlag);
            }
        }

        public async Task ClearSlowBoard(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearSlowBoard)))
            {
                await ClearNotification(DriverNotificationType.SlowBoard);
            }
        }

        /// <summary>
        /// Clears the ClearGrid notification type. The doubled word comes from the Clear prefix
        /// plus the type name.
        /// </summary>
        public async Task ClearClearGrid(int sessionId)
        {
            using (_instrumentation.Instrument(nameof(ClearClearGrid)))
            {
                await ClearNotification(DriverNotificationType.ClearGrid);
            }
        }

        /// <summary>
        /// Unlike the Clear methods, this targets one entity by notificationId and does not restore
        /// the countdown for free text.
        /// </summary>
        public async Task CancelNotification(int notificationId)
        {
            using (_instrumentation.Instrument(nameof(CancelNotification)))
            {
                // This cancels one notification by its id, whatever its type.
                var (changed, modified, first, second) = _notifications.CancelNotification(notificationId);
                if (changed) await UpdateDisplay(modified, first, second);
            }
        }

        /// <summary>
        /// A null notificationId means the type alone decides what is cleared. With an id,
        /// NotificationList receives both the type and the id.
        /// </summary>
        public async Task ClearCurrentNotification(DriverNotificationType type, int? notificationId)
        {
            using (_instrumentation.Instrument(nameof(ClearCurrentNotification)))
            {
                var (changed, modified, first, second) = _notifications.ClearNotification(type, notificationId);
                // When changed is false the method ends here, so neither the board nor the
                // countdown is touched.
                if (changed)
                {
                    // The board is updated before the countdown is restored, so the empty pair is
                    // drawn first and the info line is rewritten after it.
                    await UpdateDisplay(modified, first, second);

                    // If we were showing text, need to restore the duration
                    if (modified.Count > 0 && modified[0].NotificationType == DriverNotificationType.ShowText)
                    {
                        // The countdown is restored only when clearing the text left nothing to
                        // show and a duration was seen in this session.
                        if (first == null && second == null && _lastDuration.HasValue)
                        {
                            // The stored value runs through the full handler. Besides redrawing
                            // the info line, it reruns the LAST LAP and RACE END checks when the
                            // stored value is one of those strings.
                            await OnRemainingDurationChanged(_lastDuration.Value);
                        }
                    }
                }
            }
        }

        private Task ClearNotification(DriverNotificationType type)
        {
            // With no id, all clearing is by type, so any notification of that type is matched.
            return ClearCurrentNotification(type, null);
        }

        
        /// <summary>
        /// Called only from inside AddNotification's child NHibernate session, which supplies
        /// nhSession. The entity is built unsaved, so its Id stays 0 until SaveChangedNotifications
        /// stores it.
        /// </summary>
        private DriverNotification CreateGeneralNotification(ISession nhSession, int sessionId, DriverNotificationType type, int priority, string message = null, bool automatic = false)
        {
            using (_instrumentation.Instrument(nameof(CreateGeneralNotification)))
            {
                var notification = new GeneralDriverNotification();
                // The session is fetched in the caller's NHibernate session, so the entity refers
                // to an object from that session.
                notification.Session = nhSession.Get<Session>(sessionId);
                // The time comes from the injected ISystemTime as UTC, not from DateTime.Now like
                // the idle clock.
                notification.RequestedTime = _systemTime.UtcTime;
                notification.NotificationType = type;
                notification.Priority = priority;
                notification.NotificationMessage = message;
                // Only ShowChequeredFlag and ShowFinalLap pass automatic. Every other caller
                // leaves it false.
                notification.IsAutomatic = automatic;
                return notification;
            }
        }

        /// <summary>
        /// Looks up the competitor, decides whether the board should show colours next to the
        /// number, then builds a specific or an unspecific notification. All queries run in the
        /// caller's NHibernate session.
        /// </summary>
        private DriverNotification CreateSpecificDriverNotification(ISession nhSession, int sessionId, int raceCompetitorId, string competitorNumber, DriverNotificationType type, int priority, string message = null)
        {
            using (_instrumentation.Instrument(nameof(CreateSpecificDriverNotification)))
            {
                // The result may be null. Every branch below checks for that before reading the
                // competitor.
                var notificationCompetitor = nhSession.GetRaceCompetitor(raceCompetitorId);

                // Stays false for any NumberColourOption value not handled by the switch.
                var showColours = false;
                // The number colour option decides whether the board shows competitor colours next
                // to the number. Lookups only consider competitors in this session that are not
                // removed.
                switch (_display.NumberColourOption)
                {
                    // With AlwaysShow, no query runs and colours are always on.
                    case EflagNumberColourOption.AlwaysShow:
                        showColours = true;
                        break;
                    case EflagNumberColourOption.ShowOnConflict:
                        // An unknown competitor never gets colours, because there is nothing to
                        // compare against.
                        if (notificationCompetitor == null)
                        {
                            showColours = false;
                        }
                        else if (notificationCompetitor.IsOwnerDriver)
                        {
                            // Owner-driver case, traced: if two session competitors both have
                            // competitor number 12, grouping by Id gives 2 groups, and 2 > 1 turns
                            // colours on. This competitor alone gives 1 and leaves them off.
                            showColours = nhSession.Query<RaceCompetitor>()
                                .Where(rc => rc.Session.Id == sessionId 
                                             && rc.Removed == false 
                                             && rc.EventCompetitor != null 
                                             && rc.EventCompetitor.Competitor.Number == notificationCompetitor.CompetitorNumber)
                                .GroupBy(rc => rc.Id)
                                .Count() > 1;
                        }
                        else if (!string.IsNullOrWhiteSpace(notificationCompetitor.KartNumber))
                        {
                            // Kart-number case: the same count rule, but matching on KartNumber.
                            // For example, two entries on kart 7 give a count of 2 and turn
                            // colours on.
                            showColours = nhSession.Query<RaceCompetitor>()
                                .Where(rc => rc.Session.Id == sessionId && rc.Removed == false && rc.KartNumber == notificationCompetitor.KartNumber)
                                .GroupBy(rc => rc.Id)
                                .Count() > 1;
                        }
                        else if (notificationCompetitor.Karts.Any())
                        {
                            // The numbers are copied into a list first so the query can match them
                            // against each competitor's Karts.
                            var notificationKartNumbers = notificationCompetitor.Karts.Select(k => k.Number).ToList();
                            // Counts competitors that share at least one kart number with this
                            // one. This competitor counts itself, so any other match makes the
                            // count 2 or more.
                            showColours = nhSession.Query<RaceCompetitor>()
                                                    .Where(rc => rc.Session.Id == sessionId && rc.Removed == false)
                                                    .Where(rc => rc.Karts.Any(k => notificationKartNumbers.Contains(k.Number)))
                                                    .GroupBy(rc => rc.Id)
                                                    .Count() > 1;
                        }
                        break;
                    // DoNotShow turns colours off whatever conflicts exist.
                    case EflagNumberColourOption.DoNotShow:
                        showColours = false;
                        break;
                    // Worked case: competitors in classes 3, 3 and 5 give keys {3, 5}, a count of
                    // 2, so colours are shown. A single-class grid gives 1 and leaves them off.
                    case EflagNumberColourOption.ShowWithClass:
                        // With ShowWithClass, colours are shown when the session's competitors
                        // span more than one race class.
                        showColours = nhSession.Query<RaceCompetitor>()
                                                    .Where(rc => rc.Session.Id == sessionId && rc.Removed == false && rc.EventCompetitor != null)
                                                    .GroupBy(rc => rc.EventCompetitor.Competitor.RaceClass.Id)
                                                    .Select(x => x.Key)
                                                    .ToList().Count > 1;
                        break;
                }

                // Set in exactly one of the two branches below before any shared field is
                // assigned.
                DriverNotification notification;
                // An unknown competitor still gets a notification, holding the number exactly as
                // it was typed.
                if (notificationCompetitor != null)
                {
                    notification = new SpecificDriverNotification
                    {
                        RaceCompetitor = notificationCompetitor,
                        ShowColours = showColours
                    };
                }
                else
                {
                    notification = new UnspecificDriverNotification
                    {
                        CompetitorNumber = competitorNumber
                    };
                }

                // The same session lookup as for general notifications. An id with no matching row
                // leaves Session null.
                notification.Session = nhSession.Get<Session>(sessionId);
                // RequestedTime, type, priority and message are set the same way for both
                // notification kinds.
                notification.RequestedTime = _systemTime.UtcTime;
                notification.NotificationType = type;
                notification.Priority = priority;
                notification.NotificationMessage = message;
                return notification;
            }
        }

        /// <summary>
        /// Wraps a factory so every Add and Show method builds its entity in a fresh NHibernate
        /// session, then hands it to NotificationList. The board is redrawn only when
        /// NotificationList reports a change.
        /// </summary>
        private async Task AddNotification(Func<ISession, DriverNotification> notificationFunc)
        {
            using (_instrumentation.Instrument(nameof(AddNotification)))
            {
                DriverNotification notification;
                // The transaction here is never committed and nothing is saved. The entity is only
                // built. It is stored later by SaveChangedNotifications if NotificationList lists
                // it as modified.
                using (var childContext = _serviceLocator.CreateResolutionContext())
                using (var nhSession = childContext.Resolve<ISession>())
                using (nhSession.BeginTransactionEx())
                {
                    // The factory's queries, including the colour checks, run inside the open
                    // transaction. The entity leaves this block detached once the session is
                    // disposed.
                    notification = notificationFunc.Invoke(nhSession);
                }

                // The override settings are read on every add, so changes to the display settings
                // apply to the next notification.
                var (changed, modified, first, second) = _notifications.AddNotification(notification, _display.LastLapOverridesWarnings, _display.ChequeredFlagOverridesWarnings);
                // The two override flags are passed along, but NotificationList decides how to use
                // them.
                if (changed) await UpdateDisplay(modified, first, second);
            }
        }

        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }

        /// <summary>
        /// _displayGate, the subjects and the list are left as they are. Only the subscriptions are
        /// ended.
        /// </summary>
        public void Dispose()
        {
            // Disposing stops all event handlers and the idle clock. The subjects are not
            // completed, so existing subscribers simply stop receiving values.
            _disposables.ForEach(d => d.Dispose());
            // Clearing the list after disposal means a second Dispose call has nothing left to
            // dispose.
            _disposables.Clear();
        }

    }
}
