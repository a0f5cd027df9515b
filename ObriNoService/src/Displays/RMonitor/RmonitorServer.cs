/*
 * Serves race timing data over TCP to connected clients. Start opens a listener on Port in a
 * background task and subscribes to five timing-engine streams, all observed on one event-loop
 * scheduler. Those handlers keep a single SessionState current and push competitor changes to
 * every connection handler. A 100 ms timer on the same loop builds heartbeats from that state, and
 * each new client gets a full refresh at once if a session is active. Stop disposes the
 * subscriptions and handlers, then cancels the token, which also stops the listener.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure.Logging;
using RaceManagement.Timing.Engine;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Net.Sockets;
using System.Net;
using System.Reactive.Concurrency;
using RaceManagement.Timing.Engine.Model;

namespace ObriNoService.Displays.RMonitor
{
    public class RmonitorServer : IDisplay
    {
        private readonly ITimingEngine _timingEngine;
        private readonly ILogger _logger;
        /// <summary>
        /// Starts as "disabled" and later carries "running", "connected", "disconnected" or
        /// "stopped"; as a BehaviorSubject it replays the latest value to each new subscriber of
        /// State.
        /// </summary>
        private readonly BehaviorSubject<string> _stateChanged = new BehaviorSubject<string>("disabled");
        CancellationTokenSource _cancellationTokenSource;
        readonly List<RMonitorConnectionHandler> _handlers = new List<RMonitorConnectionHandler>();
        /// <summary>
        /// A single dedicated thread. Timing handlers, heartbeats, status updates and additions to
        /// _handlers are all queued here, so they run one at a time rather than concurrently.
        /// </summary>
        private readonly IScheduler _eventLoop = new EventLoopScheduler();
        private readonly List<IDisposable> _timingSubscriptions = new List<IDisposable>();
        /// <summary>
        /// Null when no session is active; every handler below then either does nothing or falls
        /// back to defaults.
        /// </summary>
        private SessionState? _currentSessionState; // State of the current session
        private Heartbeat? _lastHeartbeat; // last heartbeat, we use this to avoid sending duplicate heartbeats

        public RmonitorServer(ITimingEngine timingEngine, ILogger logger)
        {
            _timingEngine = timingEngine;
            _logger = logger;
        }

        public bool Enabled { get; set; }
        public bool CanEnable { get; set; }
        public string Name { get; set; }
        public IObservable<string> State => _stateChanged;
        public string LastError { get; }
        public string LastWarning { get; }

        public string ConnectionDetails
        {
            get
            {
                // Produces the port line followed by one "client: ..." line per connected handler,
                // or "No clients connected" when none are connected.
                StringBuilder details = new StringBuilder($"Port: {Port}{Environment.NewLine}");
                List<RMonitorConnectionHandler> connectedHandler = this._handlers.Where(h => h.IsConnected).ToList();
                if (connectedHandler.Count == 0)
                {
                    details.Append("No clients connected");
                }
                else
                {
                    details.Append(string.Join(Environment.NewLine, connectedHandler.Select(h => $"client: {h.ClientInfo}")));
                }

                return details.ToString();
            }
        }

        public int Port { get; set; }

        public void Refresh()
        {
            SendRefresh();
        }

        public void Dispose()
        {
            // Only cancels the token; the registration in StartListening turns that into a
            // listener stop. Subscriptions are released only by Stop.
            _cancellationTokenSource?.Cancel();
        }

        public void Start()
        {
            // When not enabled, Start leaves the state at its current value and opens nothing.
            if (!Enabled) return;

            _logger.Info($"Starting Rmonitor Server on port {Port}");

            // Start listening for client requests.
            _cancellationTokenSource = new CancellationTokenSource();
            // The listen loop runs in the background, so Start returns while the subscriptions
            // below are still being set up.
            Task.Run(async () => await StartListening(_cancellationTokenSource));

            _timingSubscriptions.AddRange(new IDisposable[]
            {
                _timingEngine.SessionChanged.ObserveOn(_eventLoop).Subscribe(x => HandleSessionChanged(x.Item2)),
                _timingEngine.RemainingDurationChanged.ObserveOn(_eventLoop).Subscribe(HandleRemainingDurationChanged),
                _timingEngine.RaceTime.ObserveOn(_eventLoop).Subscribe(x => HandleSessionTimeChanged(x.TotalElapsedTime, x.TimeOfDay)),
                _timingEngine.RaceStateChanged.ObserveOn(_eventLoop).Subscribe(HandleRaceStateChanged),
                _timingEngine.ResultsChanged.ObserveOn(_eventLoop).Subscribe(HandleResultsChanged)
            });

            _stateChanged.OnNext("running");
            _logger.Info("Starting Rmonitor Server is running");
        }

        private void HandleSessionTimeChanged(TimeSpan runningTime, TimeSpan timeOfDay)
        {
            _currentSessionState?.UpdateRunningTime(runningTime, timeOfDay);
        }

        private void HandleRemainingDurationChanged(Duration duration)
        {
            _currentSessionState?.UpdateRemainingDuration(duration);
        }

        private void HandleResultsChanged(ResultChangeArgs vals)
        {
            // Results for any session other than the current one are ignored, including all
            // results when no session is active.
            if (_currentSessionState == null || _currentSessionState.SessionId != vals.Result.Session.Id) return;
            _currentSessionState?.UpdateRaceState(vals.State);
            // UpdateCompetitors yields per-competitor flags (lap increased, running info changed,
            // competitor changed), and those flags decide which messages SendCompetitorInfo emits.
            var updated = _currentSessionState?.UpdateCompetitors(vals.Result);
            if (updated != null)
            {
                foreach (var r in updated)
                {
                    // Only entries that have a matching competitor in the session map are sent,
                    // and unlike SendRefresh every handler receives them, not only connected ones.
                    if (_currentSessionState.SessionCompetitorMap.TryGetValue(r.Key, out var comp))
                    {
                        var rinfo = r.Value;
                        foreach (var handler in _handlers)
                        {
                            SendCompetitorInfo(handler, comp, rinfo.lapIncreased, rinfo.runningInfoChanged, rinfo.compChange);
                        }
                    }
                }
            }
        }

        private void HandleRaceStateChanged(Tuple<int, RaceState, bool> state)
        {
            _currentSessionState?.UpdateRaceState(state.Item2, state.Item3);
        }

        private void HandleSessionChanged(RaceManagement.Core.Model.Session? newSession)
        {
            // For example, with current session 5 and a new session 7, the ids differ, so state is
            // rebuilt; with a current session and a null new one, state becomes null and clients
            // are refreshed. When both are null, the comparison is null to null, so nothing
            // changes.
            if ((_currentSessionState == null && newSession != null) || _currentSessionState?.SessionId != newSession?.Id)
            {
                //we have a session change, so we need to update the state
                _currentSessionState = newSession != null ? new SessionState(newSession) : null;

                // refresh the connected clients
                SendRefresh();
            }
        }

        public void Stop()
        {
            // Subscriptions are disposed first so that no further timing events reach handlers
            // that are about to be disposed.
            foreach (var subscription in _timingSubscriptions)
            {
                subscription.Dispose();
            }
            _timingSubscriptions.Clear();

            // Stop listening for new clients.
            foreach (var handler in _handlers)
            {
                handler.Dispose();
            }

            _handlers.Clear();

            _cancellationTokenSource?.Cancel();
            _stateChanged.OnNext("stopped");
        }

        public Task Test(TimeSpan delay)
        {
            // No test is performed; the call completes at once.
            return Task.FromResult(false);
        }

        public async Task StartListening(CancellationTokenSource ct)
        {
            var endpoint = new IPEndPoint(IPAddress.Any, Port);
            var tcpListener = new TcpListener(endpoint);

            // Every 100ms this will send a heartbeat to all clients
            var timer = Observable.Interval(TimeSpan.FromMilliseconds(100))
                .ObserveOn(_eventLoop)
                .Subscribe(_ => SendHeartbeat());

            // handles status changes
            var statusHandler = new Subject<Unit>();
            // Each connection handler is given this subject and signals it on status changes;
            // UpdateStatus then recounts connections on the event loop.
            var statusChangeSubscription = statusHandler.ObserveOn(_eventLoop).Subscribe(_=> UpdateStatus());

            try
            {
                tcpListener.Start();
                // Stopping the listener on cancellation ends the pending accept, which leaves the
                // loop through the finally block.
                using var cancelRegistration = ct.Token.Register(() => tcpListener.Stop());
                while (!ct.IsCancellationRequested)
                {
                    _logger.Info($"Waiting for connection on port {Port}");
                    TcpClient newClient = await tcpListener.AcceptTcpClientAsync();
                    var clientEndPoint = newClient.Client.RemoteEndPoint as IPEndPoint;
                    _logger.Info($"Connection received from {clientEndPoint}");
                    RMonitorConnectionHandler newHandler = new(newClient, ct.Token, statusHandler, _logger);
                    // The add is scheduled on the event loop so that it is serialized with the
                    // heartbeat and timing handlers that iterate _handlers.
                    _eventLoop.Schedule(() => this._handlers.Add(newHandler));
                    newHandler.Start();
                    if (_currentSessionState != null)
                    {
                        // A client that joins mid-session receives the full session picture now
                        // instead of waiting for the next session change.
                        SendRefresh(newHandler);
                    }
                }
            }
            finally
            {
                tcpListener.Stop();
                timer.Dispose();
                statusChangeSubscription.Dispose();
                foreach (var handler in this._handlers)
                {
                    handler.Dispose();
                }
            }
        }

        private void UpdateStatus()
        {
            // Counts connected and disconnected handlers in one pass. Any connected client reports
            // "connected"; with no connected handlers, including none at all, the state becomes
            // "disconnected".
            var (connected, disconnected) = this._handlers.Aggregate((0,0), (stats, h) => h.IsConnected ? (stats.Item1 + 1, stats.Item2) : (stats.Item1, stats.Item2 + 1));

            if (connected > 0 && disconnected == 0)
            {
                _stateChanged.OnNext("connected");
            }
            else if (connected > 0 && disconnected > 0)
            {
                _stateChanged.OnNext("connected");
            }
            else
            {
                _stateChanged.OnNext("disconnected");
            }
        }

        private void SendHeartbeat()
        {
            // Without a session the heartbeat carries 9999 laps, zero remaining and elapsed time,
            // flag None and the local clock time.
            var numLaps = _currentSessionState?.RemainingLaps ?? 9999;
            var numLapsRemaining = _currentSessionState?.RemainingTime ?? TimeSpan.Zero;
            var currentSessionTime = _currentSessionState?.ElapsedDuration ?? TimeSpan.Zero;
            var flagStatus = RmonitorFlagStatus.None;
            if (_currentSessionState!=null)
            {
                // Running maps to Yellow or Green depending on IsYellowFlagState, ChequeredFlag
                // and Ended both map to Finish, RedFlag and NotSet both map to Red, and any other
                // state gives None.
                flagStatus = _currentSessionState.CurrentRaceState switch
                {
                    RaceState.Running => (_currentSessionState.IsYellowFlagState ? RmonitorFlagStatus.Yellow : RmonitorFlagStatus.Green),
                    RaceState.ChequeredFlag => RmonitorFlagStatus.Finish,
                    RaceState.Ended => RmonitorFlagStatus.Finish,
                    RaceState.RedFlag => RmonitorFlagStatus.Red,
                    RaceState.NotSet => RmonitorFlagStatus.Red,
                    _ => RmonitorFlagStatus.None
                };
            }
            var timeOfDay = _currentSessionState?.TimeOfDay ?? DateTime.Now.TimeOfDay;
            var currentHeartbeat = new Heartbeat(numLaps, numLapsRemaining, timeOfDay, currentSessionTime, flagStatus);
            // The send is skipped whenever the previous heartbeat's ShouldPublish returns true for
            // the new one, so the timer can fire every 100 ms without each tick reaching clients.
            if (_lastHeartbeat != null && _lastHeartbeat.Value.ShouldPublish(currentHeartbeat))
            {
                //we don't need to send another heartbeat
                return;
            }

            _lastHeartbeat = currentHeartbeat;

            foreach (var handler in this._handlers)
            {
                handler.SendHeartbeat(currentHeartbeat);
            }
        }

        private void SendRefresh()
        {
            foreach (var handler in this._handlers.Where(h => h.IsConnected))
            {
                SendRefresh(handler);
            }
        }

        private void SendRefresh(RMonitorConnectionHandler handler)
        {
            // A refresh always begins with the init message. Run, track, class and competitor data
            // follow only when a session exists.
            handler.SendInitInformation();
            // The field is copied to a local once so that every message in this refresh comes from
            // the same session state.
            var sessionState = _currentSessionState;
            if (sessionState != null)
            {
                handler.SendRunInformation(sessionState.SessionNumber, sessionState.SessionName);
                handler.SendTrackInformation(sessionState.TrackName, sessionState.TrackLength);
                foreach (var sClass in sessionState.SessionClassMap.Values)
                {
                    handler.SendClassInformation(sClass.Number, sClass.Name);
                }

                foreach (var comp in sessionState.SessionCompetitorMap.Values)
                {
                    // Sends competitor and race info but no passing message, because a refresh
                    // carries no new lap.
                    SendCompetitorInfo(handler, comp, false, true, true);
                }
            }
        }

        private static void SendCompetitorInfo(RMonitorConnectionHandler handler, SessionCompetitor comp, bool lapIncreased, bool compRaceInfoChanged, bool compChanged)
        {
            if (compChanged) //send refresh for comp info
            {
                // The final field is always sent as an empty string.
                handler.SendCompetitorInformation(comp.RegNumber, comp.Number, comp.Transponder, comp.FirstName,comp.LastName, comp.Nationality, comp.ClassNumber, "");
            }

            if (compRaceInfoChanged)
            {
                handler.SendRaceInformation(comp.Position, comp.RegNumber, comp.Laps, comp.TotalTime);
                // A best-lap message is sent only once the competitor has a best lap number above
                // zero.
                if (comp.BestLapNumber > 0)
                {
                    // do we have a best lap already
                    handler.SendPracticeQualInformation(comp.BestLapPosition, comp.RegNumber, comp.BestLapNumber, comp.BestLapTime);
                }
            }
            
            //check if we have a new lap
            if (lapIncreased)
            {
                // A lap increase without a last lap time produces no passing message.
                if (comp.LastLapTime != null)
                {
                    handler.SendPassingInformation(new PassingMessage(comp.RegNumber, comp.LastLapTime.Value, comp.TotalTime));
                }
            }
        }
    }
}
