/*
 * Relays timing-engine, timing-device, display and safety-light activity to connected WebSocket
 * clients, and relays some messenger traffic back into the engine or the messenger. The
 * constructor subscribes a handler to each Rx stream. Most handlers map the model objects into
 * notification DTOs and send them through Broadcast under a short command code. The public Notify
 * methods replay cached or current state to one client through Send: the current session and its
 * events, timing state, result, remaining duration, loops, displays and flag points. Every send
 * needs the TimingServer given to SetTimingServer. A DatabaseRestored message rebuilds only the
 * display and loop subscriptions, and Dispose releases every subscription and clears the cached
 * state.
 */
using Privenex.Licencing;
using ObriNo.Core;
using ObriNo.Core.Data;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Displays;
using ObriNoService.Extensions;
using ObriNoService.Messages;
using NHibernate.Linq;
using RaceManagement.Core;
using RaceManagement.Core.Infrastructure;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Display;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Exports;
using RaceManagement.Timing.Engine;
using RaceManagement.Timing.Engine.Interface;
using RaceManagement.Timing.Engine.Model;
using RaceManagement.Timing.Engine.SafetyLights;
using SuperSocket.WebSocket;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Kart = RaceManagement.Core.Model.Maintenance.Kart;
using LapInfo = ObriNoService.Contracts.Dto.LapInfo;
using Session = RaceManagement.Core.Model.Session;
using CompetitorInfo = RaceManagement.Core.Model.CompetitorInfo;
using SessionStateChanged = ObriNoService.Contracts.Notification.SessionStateChanged;

namespace ObriNoService
{
    /// <summary>
    /// Caches the last timing state, result, remaining duration, session and session events. A
    /// client that connects later can then be brought up to date through the Notify methods without
    /// waiting for the engine to raise those values again.
    /// </summary>
    public class TimingEngineSubscriptions : ITimingEngineSubscriptions, IDisposable
    {
        /// <summary>
        /// The injected services are kept for the object's lifetime. Of these, Dispose disposes
        /// only the results publisher, the client admin client and the display manager. The engine,
        /// devices, messenger and safety light service are left for their owner.
        /// </summary>
        private readonly ITimingEngine _timingEngine;
        private readonly ITimingDevices _timingDevices;
        private readonly IMessenger _messenger;
        private readonly IResultPublisher _resultsPublisher;
        private readonly IClientAdminClient _clientAdminClient;
        private readonly IDisplayManager _displayManager;
        private readonly IInstrumentation _instrumentation;
        private readonly ILogger _logger;
        private readonly ISafetyLightService _safetyLightService;

        /// <summary>
        /// Broadcast and Send read this field afresh on every call, so a server set by
        /// SetTimingServer takes effect from the next message on.
        /// </summary>
        private TimingServer _server;
        /// <summary>
        /// Set only by OnSessionChanged and cleared by Dispose. It is read by the session-event
        /// filters and by NotifyCurrentSession, and may hold null when the engine reports no
        /// session.
        /// </summary>
        private Session _currentSession;
        /// <summary>
        /// The last value from RaceStateChanged, replayed by NotifyTimingState.
        /// GetArriveAndDriveSettings also reads it, and a null value counts as not running when
        /// CanStartArriveAndDrive is worked out.
        /// </summary>
        private TimingStateChanged _currentTimingState;
        private SessionResultChanged _currentSessionResult;
        private RemainingDurationChanged _currentRemainingDuration;
        /// <summary>
        /// Holds the enum's default value until the first ArriveAndDriveStateChanged arrives. The
        /// code here only compares it with RunningSessions.
        /// </summary>
        private ArriveAndDriveState _arriveAndDriveState;
        /// <summary>
        /// Subscriptions are kept in three lists so that loop and display subscriptions can be
        /// rebuilt after a database restore while the engine subscriptions stay in place.
        /// </summary>
        private readonly List<IDisposable> _timingEngineSubscriptions = new List<IDisposable>();
        private readonly List<IDisposable> _loopSubscriptions = new List<IDisposable>();
        private readonly List<IDisposable> _displaySubscriptions = new List<IDisposable>();
        /// <summary>
        /// The latest LoopInfo per loop, keyed by the loop id as a string. Each new status report
        /// for a loop overwrites its entry, and NotifyLoops replays every entry.
        /// </summary>
        private Dictionary<string, LoopInfo> _loops = new Dictionary<string, LoopInfo>();

        /// <summary>
        /// Events of the current session in arrival order, with updates stored as extra entries.
        /// The list is cleared on every session change and on Dispose.
        /// </summary>
        private readonly List<SessionEvent> _sessionEvents = new List<SessionEvent>();

        /// <summary>
        /// Every dependency is stored before any engine call, because the Initialize methods and
        /// the session check that follow read these fields.
        /// </summary>
        public TimingEngineSubscriptions(ITimingEngine timingEngine,
                                         ITimingDevices timingDevices,
                                         IMessenger messenger,
                                         IResultPublisher resultPublisher,
                                         IClientAdminClient clientAdminClient,
                                         IDisplayManager displayManager,
                                         IInstrumentation instrumentation,
                                         ISafetyLightService safetyLightService,
                                         ILogger logger)
        {

            _timingEngine = timingEngine;
            _timingDevices = timingDevices;
            _messenger = messenger;
            _resultsPublisher = resultPublisher;
            _clientAdminClient = clientAdminClient;
            _displayManager = displayManager;
            _instrumentation = instrumentation;
            _safetyLightService = safetyLightService;
            _logger = logger;
            
            // The engine is initialized before any subscriptions are made. The session check comes
            // last, so whatever it raises reaches handlers that are already subscribed.
            _timingEngine.Initialize(false);

            // Engine, safety-light and messenger subscriptions are made before the safety light
            // service is initialized. Any flag point or light change it raises during Initialize
            // can then reach OnFlagPointsChanged and OnSafetyLightChanged.
            InitializeSubscriptions();
            InitializeLoopSubscriptions();
            InitializeDisplays();
            _safetyLightService.Initialize();

            // Any SessionChanged raised here is broadcast only once SetTimingServer has supplied a
            // server. Before that, Broadcast and Send skip sending.
            CheckForCurrentSession();
        }

        /// <summary>
        /// Returns the session last passed to OnSessionChanged. It is null before the first one
        /// arrives, when the engine reports no session, and after Dispose.
        /// </summary>
        public Session CurrentSession
        {
            get { return _currentSession; }
        }

        /// <summary>
        /// Nothing is returned here. Session details reach this class only through the
        /// SessionChanged subscription, which sets _currentSession in OnSessionChanged.
        /// </summary>
        private void CheckForCurrentSession()
        {
            _timingEngine.CheckForCurrentSession();
        }

        /// <summary>
        /// Called from the constructor and again on each database restore, so it has to tolerate an
        /// existing set of subscriptions.
        /// </summary>
        private void InitializeDisplays()
        {
            // Existing display subscriptions are disposed before the manager is initialized again,
            // so calling this again after a database restore does not double the notifications.
            _displaySubscriptions.ForEach(d => d.Dispose());
            _displaySubscriptions.Clear();
            // The manager is initialized after the old subscriptions are gone and before Displays
            // is enumerated, so the loop below subscribes to the displays as they stand after
            // initialization.
            _displayManager.Initialize();
            // Each entry pairs a timing display (Item1, which supplies Type) with a live display
            // (Item2, which supplies State and the descriptive fields). The descriptive fields are
            // read only when State emits, so a change to Name or LastError alone produces no
            // notification until the next state value. The tuple holds state, name, connection
            // details, enabled, can-enable and last error, in that order, so the handler call
            // reorders them to fit OnDisplayStateChanged's parameters.
            foreach (var display in _displayManager.Displays)
            {
                // The display state is combined with its descriptive fields so that
                // DistinctUntilChanged suppresses repeats. A notification goes out only when the
                // state or one of these fields changes. Null states are dropped first.
                _displaySubscriptions.Add(display.Item2.State
                                                .Where(s => null != s)
                                                .Select(s => Tuple.Create(s,
                                                                          display.Item2.Name,
                                                                          display.Item2.ConnectionDetails,
                                                                          display.Item2.Enabled,
                                                                          display.Item2.CanEnable,
                                                                          display.Item2.LastError))
                                                .DistinctUntilChanged()
                                                .Subscribe(x => OnDisplayStateChanged(display.Item1.Type,
                                                                                      x.Item1,
                                                                                      x.Item2,
                                                                                      x.Item4,
                                                                                      x.Item5,
                                                                                      x.Item3,
                                                                                      x.Item6)));
            }
        }

        /// <summary>
        /// Wires each engine, safety-light and messenger stream to its handler and stores every
        /// subscription in _timingEngineSubscriptions. Only Dispose releases that list.
        /// OnDatabaseRestored leaves these subscriptions as they are.
        /// </summary>
        private void InitializeSubscriptions()
        {
            // SessionChanged is not deduplicated. Every emission reaches OnSessionChanged and
            // clears the cached session events, even when the same session is reported again.
            _timingEngineSubscriptions.Add(_timingEngine.SessionChanged.Subscribe(x => OnSessionChanged(x.Item1, x.Item2, x.Item3, x.Item4)));
            // An emission equal to the one before it is dropped, so a repeat of the same session,
            // race state and yellow flag sends nothing. A change in any one of them is broadcast.
            _timingEngineSubscriptions.Add(_timingEngine.RaceStateChanged
                                                        .DistinctUntilChanged()
                                                        .Subscribe(x => OnTimingStateChanged(x.Item1, x.Item2, x.Item3)));
            // As with RaceStateChanged, only a status value that differs from the previous one
            // reaches OnSessionStatusChanged, where it is broadcast and sent to local listeners.
            _timingEngineSubscriptions.Add(_timingEngine.SessionStatusChanged
                                                        .DistinctUntilChanged()
                                                        .Subscribe(m => OnSessionStatusChanged(m.Item1, m.Item2, m.Item3, m.Item4, m.Item5, m.Item6, m.Item7)));
            // ResultsChanged is not deduplicated. Each emission rebuilds the whole result table,
            // caches it and broadcasts it again.
            _timingEngineSubscriptions.Add(_timingEngine.ResultsChanged.Subscribe(m => OnResultsChanged(m.Result, m.State, m.ShowGrid)));
            // Only passings whose second item is true pass the filter, so OnPassingAdded always
            // receives isLive as true through this subscription.
            _timingEngineSubscriptions.Add(_timingEngine.PassingAdded
                                                        .Where(p => p.Item2)
                                                        .Subscribe(x => OnPassingAdded(x.Item1, x.Item2)));
            // Aux inputs flagged as resends are dropped here. First contacts, by contrast, are
            // still broadcast when resent and are only marked as not live.
            _timingEngineSubscriptions.Add(_timingEngine.AuxInputAdded
                                                        .Where(i => !i.IsResend)
                                                        .Subscribe(OnAuxInputAdded));
            _timingEngineSubscriptions.Add(_timingEngine.PassingsModified.Subscribe(OnPassingsModified));
            // Only the total elapsed time and the running time are taken from each RaceTime value.
            _timingEngineSubscriptions.Add(_timingEngine.RaceTime.Subscribe(m => OnRaceTimeChanged(m.TotalElapsedTime, m.ElapsedRunningTime)));
            _timingEngineSubscriptions.Add(_timingEngine.RemainingDurationChanged.Subscribe(OnRemainingTimeChanged));
            _timingEngineSubscriptions.Add(_timingEngine.SessionDurationChanged.Subscribe(OnSessionDurationChanged));
            _timingEngineSubscriptions.Add(_timingEngine.SessionTimingConfigurationChanged.Subscribe(OnSessionTimingConfigurationChanged));
            _timingEngineSubscriptions.Add(_timingEngine.UnknownTransponder.Subscribe(OnUnmatchedTransponder));
            _timingEngineSubscriptions.Add(_timingEngine.Warnings.Subscribe(OnTimingWarningsAdded));
            _timingEngineSubscriptions.Add(_timingEngine.SessionTimerPaused.Subscribe(OnSessionTimerPaused));
            // The value carried by SessionTimerResumed is ignored. The client message for a resume
            // carries no data.
            _timingEngineSubscriptions.Add(_timingEngine.SessionTimerResumed.Subscribe(x => OnSessionTimerResumed()));
            _timingEngineSubscriptions.Add(_timingEngine.WeatherStatusChanged.Subscribe(UpdateWeatherStatus));
            _timingEngineSubscriptions.Add(_timingEngine.ArriveAndDriveStateChanged.Subscribe(OnArriveAndDriveStateChanged));
            // The emitted value is ignored. The settings are rebuilt from the engine and the
            // cached state in GetArriveAndDriveSettings.
            _timingEngineSubscriptions.Add(_timingEngine.ArriveAndDriveSettingsChanged.Subscribe(state => OnArriveAndDriveSettingsChanged()));
            _timingEngineSubscriptions.Add(_timingEngine.CompetitorQueueChanged.Subscribe(OnCompetitorQueueChanged));
            _timingEngineSubscriptions.Add(_timingEngine.EventCompetitorChanged.Subscribe(ec => OnEventCompetitorChanged(ec.Item1, ec.Item2, ec.Item3)));
            // The emitted value is ignored, and clients receive an empty MayHaveMissedLaps notice.
            _timingEngineSubscriptions.Add(_timingEngine.MayHaveMissedPassings.Subscribe(x => OnMayHaveMissedPassings()));
            // WeatherStatusChanged is subscribed twice. Only this subscription, which skips null
            // values, broadcasts anything.
            _timingEngineSubscriptions.Add(_timingEngine.WeatherStatusChanged.Where(x => x != null)
                                                        .Subscribe(x => OnWeatherChanged(x.Item1, x.Item2)));
            // The fourth item is forwarded as PersistentAssignment in the KartAssigned message.
            _timingEngineSubscriptions.Add(_timingEngine.KartAssigned.Subscribe(x => OnKartAssigned(x.Item1, x.Item2, x.Item3, x.Item4)));
            // The countdown is not cached, so a client that connects partway through waits for the
            // next emission.
            _timingEngineSubscriptions.Add(_timingEngine.NextSessionCountdown.Subscribe(x => OnNextSessionCountdown(x.Item1, x.Item2)));
            // The laps, the session and the max sequence are passed straight through to
            // OnLapsChanged, which works out the sector count.
            _timingEngineSubscriptions.Add(_timingEngine.LapsChanged.Subscribe(x => OnLapsChanged(x.Item1, x.Item2, x.Item3)));


            

            // Session events are forwarded only while a current session exists and the event
            // belongs to it. Events from other sessions are dropped.
            _timingEngineSubscriptions.Add(_timingEngine.SessionEventAdded
                                                    .Where(se => _currentSession != null && se.Session.Id == _currentSession.Id)
                                                    .Subscribe(OnSessionEventAdded));

            _timingEngineSubscriptions.Add(_timingEngine.SessionEventUpdated
                                                    .Where(se => _currentSession != null && se.Session.Id == _currentSession.Id)
                                                    .Subscribe(OnSessionEventUpdated));

            // The safety-light streams come from the safety light service, not from the engine.
            // They share the engine subscription list, so Dispose releases them along with the
            // rest.
            _timingEngineSubscriptions.Add(_safetyLightService.FlagPointsChanged.Subscribe(OnFlagPointsChanged));
            _timingEngineSubscriptions.Add(_safetyLightService.SafetyLightStateChanged.Subscribe(x => OnSafetyLightChanged(x.SafetyLightId,
                                                                                                                           x.State,
                                                                                                                           x.StateUnconfirmed)));

            //Local messages
            _timingEngineSubscriptions.Add(_messenger.Register<CompetitorUpdated>().Subscribe(m =>
            {
                // Messenger traffic is relayed on the messenger, not to clients. A
                // CompetitorUpdated becomes a CompetitorDetailsChanged that carries both the
                // original and the current event competitor id alongside the competitor's new
                // field values.
                _messenger.Send<CompetitorDetailsChanged>(new CompetitorDetailsChanged
                {
                    OriginalEventCompetitorId = m.OriginalEventCompetitorId,
                    EventCompetitorId = m.Competitor.EventCompetitorId,

                    NewName = m.Competitor.Name,
                    NewResultsNickname = m.Competitor.ResultsNickname,
                    NewNumber = m.Competitor.Number,
                    NewSubClass = m.Competitor.SubClass,
                    NewTxNumber = m.Competitor.HireTransponder,
                    NewIsRacing = m.Competitor.IsRacing,
                    NewIsNovice = m.Competitor.IsNovice,
                    NewNickname = m.Competitor.ResultsNickname,
                    NewHideOnResults = m.Competitor.HideOnResults
                });
            }));

            // The mapping is added for the given session only, because useForRestOfevent is false.
            // It has no booked session, and the kart id is passed on as received. When the engine
            // has no race, the ?. comparison is false and nothing is added.
            _timingEngineSubscriptions.Add(_messenger.Register<CompetitorAdded>().Subscribe(m =>
            {
                // A mapping is added only when the competitor belongs to the race currently in the
                // engine and has a race competitor id.
                if (m.SessionId.HasValue && _timingEngine.Race?.Id == m.SessionId && m.RaceCompetitorId.HasValue)
                    _timingEngine.AddCompetitorMapping(
                        m.SessionId.Value,
                        m.EventCompetitorId,
                        m.TransponderNumber,
                        useForRestOfevent: false,
                        kartId: m.KartId,
                        bookedSessionId: null);
            }));

            // A restore rebuilds only displays and loops. The cached session, session events,
            // timing state, result and remaining duration are kept as they were.
            _timingEngineSubscriptions.Add(_messenger.Register<DatabaseRestored>()
                                                .Subscribe(x => OnDatabaseRestored()));
        }

        /// <summary>
        /// Runs from the constructor and again after every database restore.
        /// </summary>
        private void InitializeLoopSubscriptions()
        {
            // The loop cache and loop subscriptions are reset so a restore starts from an empty
            // status list. Loops are filled in again only as devices report their status.
            _loops.Clear();
            _loopSubscriptions.ForEach(d => d.Dispose());
            _loopSubscriptions.Clear();

            // Each status report is flattened into a new LoopInfo, stored in the cache, then
            // broadcast, so a later NotifyLoops sends the same values. The error and completion
            // callbacks only log. After either of them, Rx delivers no more statuses on this
            // subscription until a restore subscribes again.
            _loopSubscriptions.Add(_timingDevices.DeviceStatusChanged
                                                 .Subscribe(di =>
                                                 {
                                                     var state = new LoopInfo
                                                     {
                                                         LoopId = di.TimingDevice.Loop.Id.ToString(),
                                                         LoopCode = di.TimingDevice.Loop.Code,
                                                         IsFinish = di.TimingDevice.Loop.IsFinish,
                                                         Connected = di.Connected,
                                                         ConnectionInfo = di.TimingDevice.ConnectionDetails,
                                                         DecoderInfo = di.TimingDevice.DeviceInfo,
                                                         Noise = di.Noise,
                                                         Quality = (LoopQualityInfo)di.Quality,
                                                         GpsConnected = di.GpsLocked,
                                                         GpsSynchronised = di.GpsSynced,
                                                         Running = di.Running,
                                                         RequiresStartStop = di.RequiresStartStop,
                                                         HasLoopWarning = di.HasLoopWarning,
                                                         LoopWarning = di.LoopWarning
                                                     };
                                                     // The entry is keyed by loop id, so a newer status
                                                     // replaces the older one for the same loop.
                                                     _loops[state.LoopId] = state;
                                                     NotifyLoopStatusChanged(state);
                                                 },
                                                 e => _logger.Error("decoder.StatusChanged subscription errored", e),
                                                 () => _logger.Info("decoder.StatusChanged subscription completed")));

            // First contacts are not cached. They reach only clients connected at the time, and
            // NotifyLoops does not replay them.
            _loopSubscriptions.Add(_timingDevices.FirstContactReceived
                                                 .Subscribe(fc => OnFirstContactReceived(fc),
                                                            e => _logger.Error("decoder.FirstContactReceived subscription errored", e),
                                                            () => _logger.Info("decoder.FirstContactReceived subscription completed")));
        }

        /// <summary>
        /// Displays are reinitialized before the loop cache and loop subscriptions are rebuilt. The
        /// engine subscriptions, including the one that delivered this message, stay untouched.
        /// </summary>
        private void OnDatabaseRestored()
        {
            InitializeDisplays();
            InitializeLoopSubscriptions();
        }

        /// <summary>
        /// Only events that passed the current-session filter reach here. The cache therefore holds
        /// events of _currentSession until the next session change clears it.
        /// </summary>
        private void OnSessionEventAdded(SessionEvent se)
        {
            using (_instrumentation.Instrument())
            {
                _sessionEvents.Add(se);
                Broadcast("N_SESEVTADD", new SessionEventAdded
                {
                    SessionEventId = se.Id,
                    SessionId = se.Session.Id,
                    Type = (SessionEventTypeInfo)se.Type,
                    EventDateTime = se.EventDateTime,
                    Timestamp = se.Timestamp,
                    Text = se.Text
                });
            }
        }

        /// <summary>
        /// Updates go out under their own command, N_SESEVTUPD, with the same fields as an
        /// addition, so clients can tell the two apart by command name alone.
        /// </summary>
        private void OnSessionEventUpdated(SessionEvent se)
        {
            using (_instrumentation.Instrument())
            {
                // Updates are appended, not replaced, so a replay to a new client can include both
                // the original and the updated copy of an event.
                _sessionEvents.Add(se);
                Broadcast("N_SESEVTUPD", new SessionEventUpdated
                {
                    SessionEventId = se.Id,
                    SessionId = se.Session.Id,
                    Type = (SessionEventTypeInfo)se.Type,
                    EventDateTime = se.EventDateTime,
                    Timestamp = se.Timestamp,
                    Text = se.Text
                });
            }
        }

        /// <summary>
        /// The countdown is forwarded as received, together with the current session id. Nothing is
        /// cached.
        /// </summary>
        private void OnNextSessionCountdown(int currentSessionId, long countdownInSeconds)
        {
            using (_instrumentation.Instrument())
            {
                Broadcast("N_NSESCNTD", new NextSessionCountdownChanged
                {
                    CurrentSessionId = currentSessionId,
                    RemainingSeconds = countdownInSeconds
                });
            }
        }

        /// <summary>
        /// Sends the same DisplayStateChanged shape that SendNotifyDisplays sends to a single
        /// client, so live changes and replays reach clients in one form.
        /// </summary>
        private void OnDisplayStateChanged(string type, string newState, string name, bool enabled, bool canEnable, string connectionDetails, string lastError)
        {
            using (_instrumentation.Instrument())
            {
                Broadcast("N_DSPSTCHG", new DisplayStateChanged
                {
                    Type = type,
                    Name = name,
                    Enabled = enabled,
                    CanEnable = canEnable,
                    ConnectionDetails = connectionDetails,
                    LastError = lastError,
                    NewState = newState
                });
            }
        }

        /// <summary>
        /// The timestamp is converted to a TimeStamp at thousandths precision. IsLive is the
        /// inverse of IsResend, so resent contacts are still broadcast but marked as not live.
        /// Start and finish flags come from the loop the contact was read on.
        /// </summary>
        private void OnFirstContactReceived(FirstContact fc)
        {
            using (_instrumentation.Instrument())
            {
                Broadcast("N_FSTCTRCV", new FirstContactReceived
                {
                    FirstContact = new FirstContactInfo
                    {
                        Transponder = fc.TransponderNumber,
                        Timestamp = fc.Timestamp.ToTimeStamp(TimeStamp.Precision.Thousandths),
                        Source = fc.Source,
                        IsStart = fc.Loop.IsStart,
                        IsFinish = fc.Loop.IsFinish,
                        IsLive = !fc.IsResend
                    }
                });
            }
        }

        /// <summary>
        /// Replays the cached status of every loop reported since the last reset, sending one
        /// N_LOOPSTSCHG per loop. Before any device has reported, or right after a restore, nothing
        /// is sent.
        /// </summary>
        public void NotifyLoops(WebSocketSession session)
        {
            using (_instrumentation.Instrument())
            {
                foreach (LoopInfo loop in _loops.Values)
                {
                    Send(session, "N_LOOPSTSCHG", new LoopStatusChanged
                    {
                        Loop = loop
                    });
                }

            }
        }

        /// <summary>
        /// Unlike NotifyLoops, this reads each display's details directly rather than from a cache,
        /// sending one message per display.
        /// </summary>
        public void NotifyDisplays(WebSocketSession session)
        {
            using (_instrumentation.Instrument())
            {
                foreach (var display in _displayManager.Displays)
                {
                    SendNotifyDisplays(session, display);
                }
            }
        }

        /// <summary>
        /// NewState is obtained by waiting for the first value that State yields, so this call
        /// returns only once the stream produces one. Unlike the live subscription in
        /// InitializeDisplays, a null state is not filtered out here.
        /// </summary>
        private void SendNotifyDisplays(WebSocketSession session, Tuple<TimingDisplayBase, IDisplay> display)
        {
            Send(session, "N_DSPSTCHG", new DisplayStateChanged
            {
                Type = display.Item1.Type,
                Name = display.Item2.Name,
                Enabled = display.Item2.Enabled,
                CanEnable = display.Item2.CanEnable,
                ConnectionDetails = display.Item2.ConnectionDetails,
                LastError = display.Item2.LastError,
                NewState = display.Item2.State.FirstAsync().Wait()
            });
        }

        /// <summary>
        /// kartClasses and hasPitStops come from the caller and are passed to ToSessionInfo.
        /// Exceptions are logged and not rethrown, so a failure while building the session info
        /// leaves this client without a session message and never reaches the caller.
        /// </summary>
        public void NotifyCurrentSession(WebSocketSession session, List<int> kartClasses, bool hasPitStops)
        {
            // Copies the field into a local so the null check and the use below read the same
            // session, even if OnSessionChanged replaces the field meanwhile.
            var currentSession = _currentSession;
            // The id is interpolated through ?., so the log line shows an empty value when there
            // is no current session.
            _logger.Info($"NotifyCurrentSession: {currentSession?.Id}");
            using (_instrumentation.Instrument())
            {
                try
                {
                    // With no current session, nothing is sent to this client.
                    if (currentSession != null)
                    {
                        // Only events whose session id matches the copied session are kept, so the
                        // replay does not mix in events of another session.
                        var sessionEvents = _sessionEvents
                                                .Where(e => e.Session.Id == currentSession.Id)
                                                .ToList();

                        // The replay passes the cached events, whereas the broadcast in
                        // OnSessionChanged passes an empty list because the cache has just been
                        // cleared there.
                        Send(session, "N_SES", new ActiveSessionChanged
                        {
                            Session = currentSession.ToSessionInfo(sessionEvents, true, kartClasses, hasPitStops)
                        });
                    }
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to publish current session {currentSession?.Id}", e);
                }
            }
        }

        /// <summary>
        /// The settings are built fresh from engine state at the time of the call, not taken from a
        /// cache.
        /// </summary>
        public void NotifyArriveAndDriveSettings(WebSocketSession session)
        {
            using (_instrumentation.Instrument())
            {
                Send(session, "N_ADSETCHG", GetArriveAndDriveSettings());
            }
        }

        /// <summary>
        /// Used both for the broadcast on flag point changes and for the per-client replay, so both
        /// send the same shape. ToArray materializes the lights, so the message holds a snapshot
        /// rather than a deferred query over the source.
        /// </summary>
        private static SafetyLightsChanged MapSafetyLights(IEnumerable<SafetyLight> safetyLights)
        {
            return new SafetyLightsChanged
            {
                Lights = safetyLights.Select(sl => new SafetyLightInfo
                {
                    FlagPointId = sl.FlagPointId,
                    Code = sl.Code,
                    Name = sl.Name,
                    Sequence = sl.Sequence,
                    TimingSector = sl.TimingSector,
                    FlagPointType = sl.FlagPointType,
                    State = sl.State,
                    StateUnconfirmed = sl.StateUnconfirmed
                })
                                     .ToArray()
            };
        }

        /// <summary>
        /// Each change to the set of flag points sends the full list of lights, with the state of
        /// each.
        /// </summary>
        private void OnFlagPointsChanged(IEnumerable<SafetyLight> safetyLights)
        {
            Broadcast("N_SFTLTSCHG", MapSafetyLights(safetyLights));
        }

        /// <summary>
        /// A single light update carries only the id, the state and the unconfirmed flag, not the
        /// light's descriptive fields.
        /// </summary>
        private void OnSafetyLightChanged(int safetyLightId, SafetyLightState state, bool stateUnconfirmed)
        {
            Broadcast("N_SFTLTCHG", new SafetyLightChanged
            {
                SafetyLightId = safetyLightId,
                State = state,
                StateUnconfirmed = stateUnconfirmed
            });
        }

        /// <summary>
        /// Replays the service's current flag point states to one client in the same form that
        /// OnFlagPointsChanged broadcasts.
        /// </summary>
        public void NotifyFlagPointsChanged(WebSocketSession session)
        {
            using (_instrumentation.Instrument())
            {
                Send(session, "N_SFTLTSCHG", MapSafetyLights(_safetyLightService.FlagPointStates));
            }
        }

        /// <summary>
        /// The configuration is not cached, so the only way to send it to one client is to wait for
        /// the stream's next value.
        /// </summary>
        public void NotifySessionTimingConfig(WebSocketSession session)
        {
            using (_instrumentation.Instrument())
            {
                // Sends the next value from SessionTimingConfigurationChanged to this client only,
                // then unsubscribes through Take(1). If the stream never emits again, this client
                // never receives the config.
                _timingEngine.SessionTimingConfigurationChanged.Take(1)
                             .Subscribe(c =>
                             {
                                 Send(session, "N_SESTIMCFGCHG", new SessionTimingConfigurationChanged { Config = c });
                             });
            }
        }

        /// <summary>
        /// Derives every flag from _arriveAndDriveState, _currentTimingState and the engine's
        /// event. For example, with an arrive-and-drive event of id 7, state RunningSessions and a
        /// Running timing state, CurrentEventId is 7, ArriveAndDriveRunning and
        /// CanStopArriveAndDrive are true, and CanStartArriveAndDrive is false. With another state
        /// and no timing state yet, CanStart is true and CanStop is false. With no event, or one
        /// that is not arrive-and-drive, CurrentEventId is 0.
        /// </summary>
        private ArriveAndDriveSettingsChanged GetArriveAndDriveSettings()
        {
            using (_instrumentation.Instrument())
            {
                var arriveAndDriveSettings = _timingEngine.GetArriveAndDriveSettings();
                SessionDuration sessionDuration;
                // RunSeparateSessions is true only when SessionLength parses as a SessionDuration.
                // If parsing fails, the duration sent is zero.
                var runSeparateSessionsAvailable = SessionDuration.TryParse(arriveAndDriveSettings.SessionLength, out sessionDuration);
                return new ArriveAndDriveSettingsChanged
                {
                    ArriveAndDriveRunning = (_arriveAndDriveState == ArriveAndDriveState.RunningSessions),
                    CurrentEventId = (_timingEngine.Event == null || !_timingEngine.Event.IsArriveAndDriveEvent) ? 0 : _timingEngine.Event.Id,
                    RunSeparateSessions = runSeparateSessionsAvailable,
                    SessionDuration = (sessionDuration ?? SessionDuration.WithTime(TimeSpan.Zero)).EditValue,
                    DelayBetweenSessions = arriveAndDriveSettings.DelayBetweenSessions,
                    CanStartArriveAndDrive = (_arriveAndDriveState != ArriveAndDriveState.RunningSessions && (_currentTimingState == null || _currentTimingState.TimingState != TimingState.Running)),
                    CanStopArriveAndDrive = _arriveAndDriveState == ArriveAndDriveState.RunningSessions
                };
            }
        }

        /// <summary>
        /// Runs on every SessionChanged emission. Exceptions are logged and not rethrown, so they
        /// never reach the engine's stream and the subscription stays active. The session field is
        /// assigned before any step that can throw, so it keeps the new session even if a broadcast
        /// fails.
        /// </summary>
        private void OnSessionChanged(int oldSessionId, Session session, List<int> kartClasses, bool hasPitStops)
        {
            _logger.Info($"OnSessionChanged: old: {oldSessionId}, new: {session?.Id}");
            using (_instrumentation.Instrument())
            {
                try
                {
                    // The current session is set and the cached events are cleared before
                    // broadcasting, so a client replay after this point sees only the new
                    // session's events.
                    _currentSession = session;

                    _sessionEvents.Clear();

                    // session may be null, and then clients receive an ActiveSessionChanged with
                    // only OldSessionId set.
                    Broadcast("N_SES", new ActiveSessionChanged
                    {
                        OldSessionId = oldSessionId,
                        Session = session?.ToSessionInfo(Enumerable.Empty<SessionEvent>(), true, kartClasses, hasPitStops)
                    });

                    // The settings are rebuilt after the session message because CurrentEventId
                    // and the availability flags read the engine's current event and the timing
                    // state.
                    var arriveAndDriveSettingsChanged = GetArriveAndDriveSettings();
                    Broadcast("N_ADSETCHG", arriveAndDriveSettingsChanged);
                }
                catch (Exception e)
                {
                    _logger.Error($"Failed to handle OnSessionChanged for session {session?.Id}", e);
                }
            }
        }

        /// <summary>
        /// The session comes from the emission, not from _currentSession, so laps of any session
        /// the engine reports are broadcast.
        /// </summary>
        private void OnLapsChanged(Session session, IReadOnlyCollection<Lap> laps, int maxSequence)
        {
            using (_instrumentation.Instrument())
            {
                // The sector count is the largest SectorTimes count among competitors in only the
                // first 10 laps. Laps beyond those are not checked. With no laps or no
                // competitors, FirstOrDefault gives 0.
                var numberOfSectors = laps.Take(10).SelectMany(l => l.Competitors).Select(l => l.SectorTimes.Count).OrderByDescending(x => x).FirstOrDefault();
                // The single sector count is passed to every lap. For example, if the first ten
                // laps show competitors with 3, 2 and 3 sector times, every changed lap, including
                // later ones, is mapped with 3 sectors. Each lap also receives the session's
                // chequered flag timestamp.
                Broadcast("N_LPSCHG",
                          new LapsChanged
                          {
                              SessionId = session.Id,
                              ChangedLaps = laps.Select(l => l.ToLapInfo(numberOfSectors, session.ChequeredFlagTimestamp, session)).ToArray(),
                              MaxSequence = maxSequence
                          });

            }
        }

        /// <summary>
        /// A null duration still produces a broadcast, with Duration set to an empty string, so
        /// clients are told the duration is cleared.
        /// </summary>
        private void OnSessionDurationChanged(SessionDuration sessionDuration)
        {
            using (_instrumentation.Instrument())
            {
                Broadcast("N_SESDUR", new SessionDurationChanged
                {
                    Duration = sessionDuration == null ? String.Empty : sessionDuration.EditValue
                });
            }
        }
        /// <summary>
        /// Public, and also wired to SessionTimingConfigurationChanged. The configuration object is
        /// sent as it is, without mapping, and is not cached.
        /// </summary>
        public void OnSessionTimingConfigurationChanged(SessionTimingConfiguration cfg)
        {
            using (_instrumentation.Instrument())
            {
                Broadcast("N_SESTIMCFGCHG", new SessionTimingConfigurationChanged
                {
                    Config = cfg
                });
            }
        }

        /// <summary>
        /// Every handler sends through here, inside its own instrumentation scope, so a handler
        /// that already opened a scope nests a second one inside it.
        /// </summary>
        private void Broadcast(string commandName, object message)
        {
            using (_instrumentation.Instrument())
            {
                // Until SetTimingServer is called, and after Dispose, every message is dropped
                // without sending.
                if (_server != null)
                {
                    _server.Broadcast(commandName, message);
                }
            }
        }
        /// <summary>
        /// Sends to a single WebSocket session and follows the same rule as Broadcast: with no
        /// server set, the message is dropped.
        /// </summary>
        private void Send(WebSocketSession session, string commandName, object message)
        {
            using (_instrumentation.Instrument())
            {
                if (_server != null)
                {
                    _server.Send(session, commandName, message);
                }
            }
        }

        /// <summary>
        /// Sends only once a timing state has arrived. Before the first RaceStateChanged, and after
        /// Dispose, nothing is sent.
        /// </summary>
        public void NotifyTimingState(WebSocketSession session)
        {
            using (_instrumentation.Instrument())
            {
                if (_currentTimingState != null)
                {
                    Send(session, "N_TSTATE", _currentTimingState);
                }
            }
        }

        /// <summary>
        /// The race state is cast to TimingState by value, and the session id and yellow flag are
        /// copied as received.
        /// </summary>
        private void OnTimingStateChanged(int sessionId, RaceState raceState, bool underYellow)
        {
            using (_instrumentation.Instrument())
            {
                // The latest timing state is kept so NotifyTimingState can replay it to a client
                // that joins later.
                _currentTimingState = new TimingStateChanged
                {
                    SessionId = sessionId,
                    TimingState = (TimingState)raceState,
                    UnderYellow = underYellow
                };

                Broadcast("N_TSTATE", _currentTimingState);
                // The arrive-and-drive settings follow every timing state change, because
                // CanStartArriveAndDrive depends on whether the timing state is Running.
                var arriveAndDriveSettingsChanged = GetArriveAndDriveSettings();
                Broadcast("N_ADSETCHG", arriveAndDriveSettingsChanged);
            }
        }

        /// <summary>
        /// Each status change goes both to clients and, as Messages.SessionStateChanged, to local
        /// listeners on the messenger. The client message also carries the event id, event date,
        /// state text and start time, while the local message carries only the session id and
        /// status.
        /// </summary>
        private void OnSessionStatusChanged(int sessionId, int eventId, DateTime eventDate, RaceStatus status, String state, bool isChampRound, DateTime? startTime)
        {
            using (_instrumentation.Instrument())
            {
                _logger.InfoFormat("Handling SessionStatusChanged; session {0}, status: {1}", sessionId, status);

                Broadcast("N_SESSTATE", new SessionStateChanged
                {
                    SessionId = sessionId,
                    EventId = eventId,
                    EventDate = eventDate,
                    NewStatus = (SessionState)status,
                    NewState = state,
                    StartTime = startTime,
                });

                _messenger.Send(new Messages.SessionStateChanged
                {
                    SessionId = sessionId,
                    Status = status
                });

                // Confirmed results and arrive-and-drive availability are broadcast again only
                // when a session finishes.
                if (status == RaceStatus.Finished)
                {
                    // isChampRound is used only here, so clients learn whether the finished
                    // session is a championship round only from this message.
                    Broadcast("N_UPDSESCNFRES", new ConfirmedResultChanged
                    {
                        SessionId = sessionId,
                        EventId = eventId,
                        IsChampRound = isChampRound
                    });

                    var arriveAndDriveSettingsChanged = GetArriveAndDriveSettings();
                    Broadcast("N_ADSETCHG", arriveAndDriveSettingsChanged);
                }
            }
        }

        /// <summary>
        /// Replays the cached result only once ResultsChanged has produced one. Until then, and
        /// after Dispose, nothing is sent.
        /// </summary>
        public void NotifySessionResult(WebSocketSession session)
        {
            using (_instrumentation.Instrument())
            {
                if (_currentSessionResult != null)
                {
                    Send(session, "N_RESULT", _currentSessionResult);
                }
            }
        }

        /// <summary>
        /// RaceStartTime falls back to DateTime.MinValue when it is null. MapCurrentResult treats
        /// that value as having no start time, so no grid statuses are worked out for such a
        /// session.
        /// </summary>
        private void OnResultsChanged(CurrentResult currentResult, RaceState state, bool showGrid)
        {
            using (_instrumentation.Instrument())
            {
                // The session is taken from the result itself, not from _currentSession, so a
                // result for any session the engine reports is mapped and cached.
                var session = currentResult.Session;
                // Null entries and entries not shown on screen are filtered out before mapping.
                var competitors = MapCurrentResult(currentResult.Result.Where(x => x != null && x.ShowOnScreen).ToArray(),
                                                   session.SplitGridByClass,
                                                   showNotSeen: true,
                                                   isRace: session.SessionType.IsRace,
                                                   sessionStartTime: session.RaceStartTime ?? DateTime.MinValue,
                                                   gridType: session.Track.GridType,
                                                   numberDisplayMode: session.Event.NumberDisplayMode);

                // The class count is the number of distinct RaceClassCode values among active race
                // competitors, so classes X, X and Y count as 2. The session type is sent by its
                // runtime class name. ShowTyres and ShowNat are true only when the event and its
                // promoter exist and the promoter's flag IsTrue.
                var sessionResult = new SessionCurrentResult(session.Id,
                                                             session.Event.Id,
                                                             session.FullName,
                                                             session.RaceStartTime ?? DateTime.MinValue,
                                                             session.SessionType.GetType().Name,
                                                             session.SessionType.IsRace,
                                                             session.WeatherStatus.ToWeatherStatusInfo(),
                                                             (TimingState)state,
                                                             competitors,
                                                             session.ActiveRaceCompetitors.GroupBy(rc => rc.RaceClassCode).Count(),
                                                             session.Duration,
                                                             session.Event.EventType,
                                                             session.MaxPrecision)
                {
                    State = state.ToString(),
                    NumberOfSplits = _timingEngine.NumberOfSplits,
                    ShowStops = _timingEngine.HasPitLoop,
                    ShowTyres = session.Event != null && session.Event.Promoter != null && session.Event.Promoter.ShowTyres.IsTrue(),
                    ShowNat = session.Event != null && session.Event.Promoter != null && session.Event.Promoter.ShowNationality.IsTrue(),
                    ShowGrid = showGrid
                };

                // The latest result is cached for replay through NotifySessionResult.
                _currentSessionResult = new SessionResultChanged
                {
                    Result = sessionResult,
                    PublishResult = _timingEngine.PublishLiveResults
                };

                // The cached object is the one broadcast, so a later NotifySessionResult sends
                // exactly what clients last received.
                Broadcast("N_RESULT", _currentSessionResult);
            }
        }

        /// <summary>
        /// Turns engine competitors into result rows ordered by Position, renumbering Position from
        /// 1. The first pass works out class grid positions and the second builds each row with its
        /// grid status. Because showNotSeen is always true at the call site, unseen competitors are
        /// included too.
        /// </summary>
        private static IReadOnlyCollection<ResultCompetitorInfo> MapCurrentResult(IReadOnlyCollection<CompetitorInfo> currentResult,
                                                                                  bool splitByClass,
                                                                                  bool showNotSeen,
                                                                                  bool isRace,
                                                                                  DateTime? sessionStartTime,
                                                                                  string gridType,
                                                                                  NumberDisplayMode numberDisplayMode)
        {
            // An empty input returns an empty array straight away and skips both passes.
            if (!currentResult.Any())
                return new ResultCompetitorInfo[0];

            // Running grid counter per class name. It is used only when splitByClass is set.
            var gridOrder = new Dictionary<String, int>();
            var gridPosition = 0;

            // Maps RaceCompetitorId to the class or overall grid position worked out in the first
            // pass. If an id repeats, the later position overwrites the earlier one.
            var lookup = new Dictionary<int, int>();

            // The first pass builds the grid-position lookup keyed by RaceCompetitorId, walking
            // the competitors in their GridPosition order. Nulls are skipped here, but the second
            // pass below does not filter them.
            foreach (var competitor in currentResult.Where(x => x != null).OrderBy(x => x.GridPosition))
            {

                if (splitByClass)
                {
                    int classGridOrder;
                    // With splitByClass, grid positions restart at 1 for each class name. For
                    // example, classes A, B, A in grid order get 1, 1, 2. Without it, the
                    // numbering runs across the whole field.
                    gridPosition = gridOrder.TryGetValue(competitor.CompetitorClass, out classGridOrder) ? classGridOrder + 1 : 1;
                    gridOrder[competitor.CompetitorClass] = gridPosition;
                }
                else
                {
                    gridPosition++;
                }
                lookup[competitor.RaceCompetitorId] = gridPosition;
            }

            // position counts the rows added, so the Position sent is 1 to n in input Position
            // order whatever the competitors' own Position values are. For example, input
            // positions 2, 5 and 9 come out as 1, 2 and 3.
            var position = 1;
            var maxEstimate = 0;


            // Next cell number per class id for the odd-position side. An id with no entry means
            // its first cell, 1, is still free.
            var gridCellLookup1 = new Dictionary<int, int>();
            // The same count for the even-position side, which works independently of the odd
            // side.
            var gridCellLookup2 = new Dictionary<int, int>();

            var result = new List<ResultCompetitorInfo>();

            foreach (var competitor in currentResult.OrderBy(x => x.Position))
            {
                // With showNotSeen true, every competitor passes. If it were false, only
                // competitors marked Seen would get a row.
                if (showNotSeen || competitor.Seen)
                {
                    // maxEstimate is updated before the grid check, so a competitor that has laps
                    // of its own also gets no grid status.
                    maxEstimate = Math.Max(competitor.AdjustedLaps, maxEstimate);
                    // If a competitor is missing from the lookup, TryGetValue sets gridPosition to
                    // 0, so an unfound id gets position 0, not the last value.
                    lookup.TryGetValue(competitor.RaceCompetitorId, out gridPosition);

                    var gridStatus = GridStatus.None;
                    if (isRace)
                    {
                        // Grid status is worked out only for a race that has a start time and a
                        // seen competitor, and only while nobody shown so far has completed a lap.
                        // maxEstimate keeps the highest AdjustedLaps so far, so once any earlier
                        // competitor has a lap, every competitor after it keeps NoGrid.
                        if (sessionStartTime != null && sessionStartTime > DateTime.MinValue && competitor.Seen && maxEstimate == 0)
                        {
                            // Without splitByClass, every competitor shares class id 0, so cells
                            // count across the whole field on each side.
                            var classId = splitByClass ? competitor.CompetitorClassId : 0;
                            // Alternates between two per-class counters by grid position. Odd
                            // positions fill one side and even positions the other, so each side
                            // counts its own cells. For example, class positions 1, 3 and 5 take
                            // cells 1, 2 and 3 from the first lookup.
                            var gridCellLookup = (gridPosition % 2 == 1) ? gridCellLookup1 : gridCellLookup2;
                            var classGridCell = gridCellLookup.TryGetValue(classId, out var gridCell) ? gridCell : 1;

                            gridCellLookup[classId] = classGridCell + 1;
                            // The row is ceil(position / 2), so positions 1 and 2 share row 1 and
                            // positions 3 and 4 share row 2. hasPosition is true only while no
                            // odd-position car of this class has yet been given a cell.
                            gridStatus = SessionCurrentResult.CalculateGridStatus((int)Math.Ceiling(gridPosition / 2d),
                                                                                  classGridCell,
                                                                                  isEven: gridCellLookup == gridCellLookup2,
                                                                                  isBeforeFirstOdd: !gridCellLookup1.ContainsKey(classId));
                        }
                    }

                    // The two alignments use opposite parities. For grid types other than "2x2R",
                    // an odd class position is Left and an odd overall position is Right. With
                    // "2x2R", both are swapped. For example, ClassGridPosition 1 and GridPosition
                    // 1 give Left and Right for other types, and Right and Left for "2x2R". Each
                    // IsBestSector flag is set only when the competitor's flag is true and its
                    // current sector time equals its best for that sector. IsBestLapInRace starts
                    // false and is set below.
                    result.Add(new ResultCompetitorInfo
                    {
                        Position = position++,
                        Id = competitor.Id,
                        CompetitorClass = competitor.CompetitorClass,
                        CompetitorClassId = competitor.CompetitorClassId,
                        CompetitorName = competitor.CompetitorName,
                        CompetitorNumber = competitor.CompetitorOrKartNumber(numberDisplayMode),
                        RaceCompetitorId = competitor.RaceCompetitorId,
                        TyreType = competitor.TyreType,
                        CountryCode = competitor.CountryCode,
                        Karts = competitor.Karts,
                        KartUnassigned = competitor.KartUnassigned,
                        EventCompetitorId = competitor.EventCompetitorId,
                        CompetitorSubClass = competitor.FormattedSubClass,
                        TransponderNumber = competitor.Transponder,
                        DriverName = competitor.DriverName,
                        StartTimeOffset = competitor.StartTimeOffset,
                        Duration = competitor.Duration?.EditValue,
                        NumberOfLaps = competitor.AdjustedLaps,
                        RaceLapNumber = competitor.RaceLapNumber,
                        LapAdjustment = competitor.LapAdjustment,
                        LastLapTimestamp = competitor.LastLapTimestamp,
                        LastLaptime = competitor.LastLaptime,
                        RaceTime = competitor.RaceTime,
                        BestLaptime = competitor.BestLaptime,
                        BestLapNumber = (short)competitor.BestLapNumber,
                        BestLapTimestamp = competitor.BestLapTimestamp,
                        IsCurrentLapPBestLap = competitor.IsCurrentLapPBestLap,
                        IsBestLapInRace = false,
                        IsCurrentLapNewRecord = competitor.IsCurrentLapNewRecord,
                        IsBestLapNewRecord = competitor.IsBestLapNewRecord,
                        Seen = competitor.Seen,
                        IsUnmappedTx = competitor.UnmappedTx,
                        IsKartCompetitor = competitor.IsKartCompetitor,
                        IsLowBattery = competitor.LowBattery,
                        InPit = competitor.InPit,
                        HasRetired = competitor.HasRetired,
                        GridPosition = competitor.GridPosition,
                        ClassGridPosition = gridPosition,
                        ClassGridAlignment = (gridPosition % 2 == ((gridType != "2x2R") ? 1 : 0)) ? "Left" : "Right",
                        GridAlignment = competitor.GridPosition % 2 == ((gridType == "2x2R") ? 1 : 0) ? "Left" : "Right",
                        GridStatus = gridStatus,
                        Gap = competitor.Gap,
                        Behind = competitor.Behind,
                        Split1 = competitor.Sector1Time,
                        IsBestSector1 = competitor.IsBestSector1 && competitor.Sector1Time == competitor.BestSector1Time,
                        IsPBestSector1 = competitor.IsPBestSector1,
                        Split2 = competitor.Sector2Time,
                        IsBestSector2 = competitor.IsBestSector2 && competitor.Sector2Time == competitor.BestSector2Time,
                        IsPBestSector2 = competitor.IsPBestSector2,
                        Split3 = competitor.Sector3Time,
                        IsBestSector3 = competitor.IsBestSector3 && competitor.Sector3Time == competitor.BestSector3Time,
                        IsPBestSector3 = competitor.IsPBestSector3,
                        BestSector1Time = competitor.BestSector1Time,
                        BestSector1Lap = competitor.BestSector1Lap,
                        BestSector2Time = competitor.BestSector2Time,
                        BestSector2Lap = competitor.BestSector2Lap,
                        BestSector3Time = competitor.BestSector3Time,
                        BestSector3Lap = competitor.BestSector3Lap,
                        AverageLapTime = competitor.AverageLaptime,
                        SecondBestLapTime = competitor.SecondBestLaptime,
                        ThirdBestLapTime = competitor.ThirdBestLaptime,
                        TakenChequeredFlag = competitor.TakenChequeredFlag,
                        PositionChange = competitor.PositionChange,
                        EstimatedLaptime = competitor.EstimatedLaptime,
                        OverdueThreshold = competitor.OverdueThreshold,
                        OnCurrentLap = competitor.IsOnCurrentLap,
                        TimeGainLossToNext = competitor.GapDelta,
                        NumberOfStops = competitor.NumberOfStops,
                        LastPitEntryRaceTime = competitor.LastPitEntryTime,
                        LastPitExitRaceTime = competitor.LastPitExitTime,
                        LastStopDuration = competitor.LastStopDuration,
                        LastPitLapNumber = competitor.LastPitLapNumber,
                        KartNumber = competitor.KartNumber,
                        LowTxSignal = competitor.LowTxSignal,
                        NumberBgColour = competitor.NumberBgColour,
                        NumberFgColour = competitor.NumberFgColour,
                        IsMember = competitor.IsMember,
                        GroupCode = competitor.Competitor?.Group?.ShortCode ?? ""
                    });
                }
            }

            // Only best laps above TimeStamp(5000) can win the race's best-lap flag. The lap with
            // the lowest time is marked, and on a tie the first one in result order is marked.
            var bestLap = result
                            .Where(r => r.BestLaptime > new TimeStamp(5000))
                            .OrderBy(r => r.BestLaptime)
                            .ThenBy(r => r.BestLaptime)
                            .FirstOrDefault();

            // When no row has a best lap above the threshold, for example before anyone has set a
            // lap, no row is flagged.
            if (bestLap != null)
            {
                bestLap.IsBestLapInRace = true;
            }

            return result;
        }

        /// <summary>
        /// The current subscription passes isLive as always true. A passing with no session is sent
        /// with SessionId 0.
        /// </summary>
        private void OnPassingAdded(Passing passing, bool isLive)
            {
                using (_instrumentation.Instrument())
                {
                    Broadcast("N_PASADD", new PassingAdded
                    {
                        SessionId = passing.Session?.Id ?? 0,
                        Passing = passing.ToPassingInfo(isLive)
                    });
                }
            }

    /// <summary>
    /// An aux input with no session is sent with SessionId 0. Only inputs not flagged as resends
    /// reach here.
    /// </summary>
    private void OnAuxInputAdded(AuxInput input)
    {
        using (_instrumentation.Instrument())
        {
            Broadcast("N_AUXINPADD", new AuxInputAdded
            {
                SessionId = input.Session?.Id ?? 0,
                AuxInput = new AuxInputInfo
                {
                    Id = input.Id,
                    Timestamp = input.Timestamp,
                    RawTimestamp = input.RawTimestamp,
                    Channel = input.Channel,
                    Flags = input.Flags
                }
            });
        }
    }

        /// <summary>
        /// passings is enumerated separately by Any, First and Select. Each passing is mapped as
        /// not live, so clients can tell these corrections apart from new passings.
        /// </summary>
        private void OnPassingsModified(IEnumerable<Passing> passings)
        {
            using (_instrumentation.Instrument())
            {
                // An empty set is ignored, and the session id is taken from the first passing.
                if (passings.Any())
                {
                    Broadcast("N_PASUPD", new PassingsUpdated
                    {
                        SessionId = passings.First().Session.Id,
                        Passings = passings.Select(p => p.ToPassingInfo(isLiveMessage: false)).ToArray()
                    });
                }
            }
        }

        /// <summary>
        /// Both spans are converted to TimeStamp values. Nothing is cached, so a client that
        /// connects later gets the time only from the next emission.
        /// </summary>
        private void OnRaceTimeChanged(TimeSpan raceTime, TimeSpan runningTime)
        {
            using (_instrumentation.Instrument())
            {
                Broadcast("N_SESTIME", new SessionTimeChanged
                {
                    Time = raceTime.ToTimeStamp(),
                    RunningTime = runningTime.ToTimeStamp()
                });
            }
        }

        /// <summary>
        /// Sends only once a remaining duration has been reported. Until then, nothing is sent.
        /// </summary>
        public void NotifyRemainingDuration(WebSocketSession session)
        {
            using (_instrumentation.Instrument())
            {
                if (_currentRemainingDuration != null)
                {
                    Send(session, "N_REMDUR", _currentRemainingDuration);
                }
            }
        }

        /// <summary>
        /// The nullable RawTime and CompletedTime become whole seconds, truncated toward zero, or
        /// null when absent. For example, 90.7 seconds is sent as 90. The direction is cast to
        /// DurationDirectionInfo by value.
        /// </summary>
        private void OnRemainingTimeChanged(Duration duration)
        {
            using (_instrumentation.Instrument())
            {
                // The latest remaining duration is cached for replay through
                // NotifyRemainingDuration.
                _currentRemainingDuration = new RemainingDurationChanged
                {
                    Duration = duration.FormattedValue,
                    Direction = (DurationDirectionInfo)duration.DurationDirection,
                    SessionDuration = duration.FormattedSessionDuration,
                    IsTimed = duration.IsTimed,
                    RawTimeInSeconds = (int?)duration.RawTime?.TotalSeconds,
                    LapsValue = duration.LapsValue,
                    CompletedLaps = duration.CompletedLaps,
                    CompletedTimeInSeconds = (int?)duration.CompletedTime?.TotalSeconds,
                    IsLastLap = duration.IsLastLap,
                    HasFinished = duration.HasFinished,
                    ShowRaceTime = duration.ShowRaceTime,
                    RawLaps = duration.RawLaps,
                    ManualEndMode = duration.ManualEndMode
                };

                Broadcast("N_REMDUR", _currentRemainingDuration);
            }
        }

        private void OnUnmatchedTransponder(int i)
        {

        }
        /// <summary>
        /// Warnings are broadcast as they arrive and are not cached, so a client that connects
        /// later does not see earlier ones.
        /// </summary>
        private void OnTimingWarningsAdded(TimingWarning warning)
        {
            using (_instrumentation.Instrument())
            {
                Broadcast("N_WARN", new SessionWarning
                {
                    SessionId = warning.SessionId,
                    Message = warning.Message
                });
            }
        }

        /// <summary>
        /// The pause message carries the elapsed time at which the timer stopped. The matching
        /// resume message carries no data.
        /// </summary>
        protected void OnSessionTimerPaused(TimeSpan pauseTime)
        {
            using (_instrumentation.Instrument())
            {
                Broadcast("N_SESTMRPSD", new SessionTimerPaused
                {
                    ElapsedTime = pauseTime
                });
            }
        }

        private void OnSessionTimerResumed()
        {
            using (_instrumentation.Instrument())
            {
                Broadcast("N_SESTMRRES", new SessionTimerResumed());
            }
        }

        private void UpdateWeatherStatus(object sts)
        {

        }

        /// <summary>
        /// Called for every device status report. It shares its command code and message shape with
        /// NotifyLoops, so live and replayed loop statuses arrive in one form.
        /// </summary>
        private void NotifyLoopStatusChanged(LoopInfo loop)
        {
            using (_instrumentation.Instrument())
            {
                Broadcast("N_LOOPSTSCHG", new LoopStatusChanged
                {
                    Loop = loop
                });
            }
        }

        /// <summary>
        /// Called for each ArriveAndDriveStateChanged emission. The stored state then also affects
        /// every later settings broadcast, including those after timing state, session and status
        /// changes.
        /// </summary>
        private void OnArriveAndDriveStateChanged(ArriveAndDriveState newState)
        {
            using (_instrumentation.Instrument())
            {
                // The state is stored before the settings are rebuilt, because
                // GetArriveAndDriveSettings reads it.
                _arriveAndDriveState = newState;
                OnArriveAndDriveSettingsChanged();
            }
        }

        /// <summary>
        /// Reached directly from ArriveAndDriveSettingsChanged and also through a state change. In
        /// both cases the whole settings object is rebuilt and broadcast.
        /// </summary>
        private void OnArriveAndDriveSettingsChanged()
        {
            using (_instrumentation.Instrument())
            {
                Broadcast("N_ADSETCHG", GetArriveAndDriveSettings());
            }
        }

        /// <summary>
        /// The message carries only the event id, not the contents of the queue.
        /// </summary>
        private void OnCompetitorQueueChanged(int eventId)
        {
            using (_instrumentation.Instrument())
            {
                Broadcast("N_CMPQCHG", new EventCompetitorQueueChanged
                {
                    EventId = eventId
                });
            }
        }

        /// <summary>
        /// The notice carries no data, so clients learn only that passings may have been missed,
        /// not which ones.
        /// </summary>
        private void OnMayHaveMissedPassings()
        {
            using (_instrumentation.Instrument())
            {
                Broadcast("N_MISLAPS", new MayHaveMissedLaps());
            }
        }

        /// <summary>
        /// Reached only through the WeatherStatusChanged subscription that drops null tuples. The
        /// weather status is mapped with ToWeatherStatusInfo before sending.
        /// </summary>
        private void OnWeatherChanged(int sessionId, WeatherStatus weatherStatus)
        {
            using (_instrumentation.Instrument())
            {

                Broadcast("N_SESWEACHG", new SessionWeatherChanged
                {
                    SessionId = sessionId,
                    WeatherStatus = weatherStatus.ToWeatherStatusInfo()
                });
            }
        }

        /// <summary>
        /// Public, and also wired to EventCompetitorChanged. The original id and number come from
        /// the same EventCompetitor that is mapped into Competitor, using the given number display
        /// mode.
        /// </summary>
        public void OnEventCompetitorChanged(int eventId, EventCompetitor ec, NumberDisplayMode numberDisplayMode)
        {
            using (_instrumentation.Instrument())
            {
                Broadcast("N_UPDCOMP", new CompetitorUpdated
                {
                    EventId = eventId,
                    OriginalEventCompetitorId = ec.Id,
                    OriginalNumber = ec.Number,
                    Competitor = ec.ToEventCompetitorInfo(numberDisplayMode)
                });
            }
        }

        /// <summary>
        /// The single assigned kart is sent as a one-element AssignedKarts array, along with the
        /// race and event competitor ids.
        /// </summary>
        private void OnKartAssigned(Session session, RaceCompetitor raceCompetitor, Kart kart, bool isPersistent)
        {
            using (_instrumentation.Instrument())
            {
                Broadcast("N_ASGNKART", new KartAssigned
                {
                    SessionId = session.Id,
                    RaceCompetitorId = raceCompetitor.Id,
                    EventCompetitorId = raceCompetitor.EventCompetitorId,
                    AssignedKarts = new[] { kart.ToKartSummaryInfo() },
                    PersistentAssignment = isPersistent
                });
            }
        }

        /// <summary>
        /// Messages raised before this call, including any from the constructor's session check,
        /// are dropped. OnSessionChanged still stores the session, so NotifyCurrentSession can
        /// replay it once a server is set.
        /// </summary>
        public void SetTimingServer(TimingServer server)
        {
            _server = server;
        }

        /// <summary>
        /// All subscriptions are released first, then the owned services are disposed. The cached
        /// state is cleared and the server reference removed, so any later call sends nothing.
        /// </summary>
        public void Dispose()
        {
            // Subscriptions are released before any service is disposed, using SafeDispose here
            // rather than the plain Dispose used when displays and loops are rebuilt.
            _timingEngineSubscriptions.ForEach(d => d.SafeDispose());
            _timingEngineSubscriptions.Clear();

            _loopSubscriptions.ForEach(d => d.SafeDispose());
            _loopSubscriptions.Clear();

            _displaySubscriptions.ForEach(d => d.SafeDispose());
            _displaySubscriptions.Clear();

            // Only these three services are disposed. The engine, timing devices, messenger and
            // safety light service are not disposed here.
            _resultsPublisher.Dispose();
            _clientAdminClient.Dispose();

            _displayManager.Dispose();

            _currentSession = null;
            _server = null;
            _sessionEvents.Clear();
            _currentTimingState = null;
            _currentSessionResult = null;
            _currentRemainingDuration = null;
        }
    }
}
