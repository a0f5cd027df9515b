using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Displays;
using ObriNoService.Contracts.Dto;
using WebSocket4Net;
using ErrorEventArgs = SuperSocket.ClientEngine.ErrorEventArgs;

namespace ObriNoService.Client
{
    public partial class TimingServiceClient : ITimingServiceClient, IDisposable
    {
        /// <summary>
        /// Handed to every CustomJsonWebSocket that ConnectTo creates, so each replacement socket
        /// gets the same name.
        /// </summary>
        private readonly string _appName;
        /// <summary>
        /// Null until the first ConnectTo and replaced on every later call, so Reconnect, Client
        /// and ProxyEndpoint all depend on ConnectTo having run first.
        /// </summary>
        private CustomJsonWebSocket _client;
        /// <summary>
        /// Records whether a connected state has already been published, so the Opened and Closed
        /// handlers only push a value on a real change of state.
        /// </summary>
        private bool _connected;

        private readonly Dictionary<string, CacheEntry> _cache = new Dictionary<string, CacheEntry>();
        private readonly Dictionary<Guid, Stopwatch> _callTimers = new Dictionary<Guid, Stopwatch>();
        /// <summary>
        /// Seeded with false, so a new subscriber at once receives the current state, which is
        /// false before any connection has opened.
        /// </summary>
        private readonly BehaviorSubject<bool> _connectionSubscribers = new BehaviorSubject<bool>(false);
        /// <summary>
        /// A plain Subject replays nothing, so subscribers only see errors raised after they
        /// subscribe.
        /// </summary>
        private readonly Subject<Exception> _errorSubscribers = new Subject<Exception>();

        /// <summary>
        /// Cleared together with _responseSubscribers on each ConnectTo, so entries tied to a
        /// previous socket are not carried over to the new one.
        /// </summary>
        private readonly Dictionary<string, object> _observables = new Dictionary<string, object>();
        private readonly Dictionary<string, object> _responseSubscribers = new Dictionary<string, object>();

        /// <summary>
        /// The facades are created here, before any connection exists, and each one receives this
        /// client; none of them needs a socket at construction time.
        /// </summary>
        public TimingServiceClient(ILogger logger, string appName)
        {
            _appName = appName;
            Logger = logger;

            DriverNotification = new DriverNotificationImpl(this);
            Reports = new ReportsImpl(this);
            Import = new ImportImpl(this);
            Decoder = new DecoderImpl(this);
            Maintenance = new MaintenanceImpl(this);
            Tools = new ToolsImpl(this);
            Analysis = new AnalysisImpl(this);
            Tv = new TvImpl(this);
            Setup = new SetupImpl(this);
            Templates = new TemplatesImpl(this);
            SessionGrids = new SessionGridsImpl(this);
            Incidents = new IncidentsImpl(this);
        }

        protected JsonWebSocket Client => _client;

        protected ILogger Logger { get; }

        /// <summary>
        /// Write-only, and it only reaches the socket that exists when it is set; a socket created
        /// by a later ConnectTo does not receive this setting.
        /// </summary>
        public IPEndPoint ProxyEndpoint { set => _client.SetWebProxy(value); }

        public bool IsLocal => ServerAddress != null && (ServerAddress.Contains("localhost") || ServerAddress.Contains(IPAddress.Loopback.ToString()));

        public string ServerAddress { get; private set; }

        public IDriverNotification DriverNotification { get; }

        public IReports Reports { get; }

        public IImport Import { get; }

        public ITools Tools { get; }

        public IAnalysis Analysis { get; }

        public ITv Tv { get; }

        public ISetup Setup { get; }

        public IDecoder Decoder { get; }

        public IMaintenance Maintenance { get; }

        public ITemplates Templates { get; }

        public ISessionGrids SessionGrids { get; }

        public IIncidents Incidents { get; }

        public Task<bool> ConnectToLocal()
        {
            return ConnectTo(IPAddress.Loopback.ToString());
        }

        // timeout is in milli
        public async Task<bool> ConnectTo(string serverIp, int timeout = 15000)
        {
            ServerAddress = "ws://" + serverIp + ":2012/";

            // The old socket is disposed before the new one is built, so its event handlers stop
            // publishing into the shared subjects.
            _client?.Dispose();

            _responseSubscribers.Clear();
            _observables.Clear();

            _client = new CustomJsonWebSocket(ServerAddress, WebSocketVersion.Rfc6455, _appName, Logger);
            // This handler stays attached for the socket's whole life, unlike the temporary one
            // Reconnect adds, so every socket error is logged and pushed to Error subscribers.
            _client.Error += (sender, args) =>
            {
                Logger.Error("Exception caught on global handler [" + serverIp + "]", args.Exception);
                _errorSubscribers.OnNext(args.Exception);
            };

            _client.Closed += (sender, args) =>
            {
                if (_connected)
                {
                    // Only raise the event if we had previously reported that we had connected
                    // (don't want to raise it when we haven't yet connected..)
                    _connectionSubscribers.OnNext(false);
                }

                // Reset even when nothing was published, so the next Opened is seen as a change
                // and publishes true.
                _connected = false;
            };

            _client.Opened += (sender, args) =>
            {
                // Publishing only when not already flagged keeps a repeated Opened from sending a
                // second true to subscribers.
                if (!_connected)
                {
                    _connectionSubscribers.OnNext(true);
                }

                _connected = true;
            };
            // Keep-alive pings are sent on this socket at the given interval for as long as it is
            // open.
            _client.EnableAutoSendPing = true;
            _client.AutoSendPingInterval = 15000;

            // Called after the new socket exists, so it runs again on every ConnectTo.
            SetupCacheHandlers();

            Logger.Info($"Attempting to connect to {ServerAddress}");

            // Reconnect subscribes its own Opened and Error handlers and calls Open, so it must
            // follow the event wiring above for the global handlers to see the first events.
            var connectTask = Reconnect();

            // Whichever finishes first wins; with the default 15000, an attempt that has not
            // opened or failed within 15 seconds is treated as unsuccessful here.
            await Task.WhenAny(connectTask, Task.Delay(timeout)).ConfigureAwait(continueOnCapturedContext: false);

            // Three outcomes reach the end: completed with true returns true at once; completed
            // with false or faulted falls through to return false; still pending is handed to
            // NotAwaited and also returns false.
            if (connectTask.IsCompleted)
            {
                if (connectTask.IsFaulted)
                {
                    var error = connectTask.Exception;
                }
                else if (connectTask.Result)
                {
                    var result = connectTask.Result;
                    Logger.Info($"connect attempt completed ({result})");
                    return result;
                }
            }
            else
            {
                // The pending attempt is not cancelled, so the socket may still open later, and
                // the Opened handler will then publish true on ConnectionStateChanged.
                connectTask.NotAwaited(Logger);
            }

            Logger.Info($"Connection attempt to {ServerAddress} timed out");

            return false;
        }

        /// <summary>
        /// An open socket gives a completed true task without calling Open again, so repeated calls
        /// are cheap once connected.
        /// </summary>
        public Task<bool> Reconnect()
        {
            if (_client.State == WebSocketState.Open)
                return Task.FromResult(true);

            var tcs = new TaskCompletionSource<bool>();

            // Both handlers are declared null first so each lambda can name the other when
            // removing itself.
            EventHandler openedHandler = null;
            EventHandler<ErrorEventArgs> errorHandler = null;

            openedHandler = (sender, args) =>
            {
                // Both handlers detach on the first event, so a later open or error on the same
                // socket cannot call SetResult a second time, which would throw on an already
                // completed source.
                _client.Opened -= openedHandler;
                _client.Error -= errorHandler;
                tcs.SetResult(true);
            };

            errorHandler = (sender, args) =>
            {
                // Removal and logging sit inside the try so a failure there cannot stop the task
                // from being completed below.
                try
                {
                    _client.Opened -= openedHandler;
                    _client.Error -= errorHandler;
                    Logger.Error("Error connecting to service ", args.Exception);
                }
                catch (Exception ex)
                {
                    Logger.Error("Error handling connect error", ex);
                }

                // An error completes the task with false rather than faulting it, so ConnectTo
                // sees a false Result instead of IsFaulted in this path.
                tcs.SetResult(false);
            };

            // Handlers are attached before Open so an event raised immediately by Open is not
            // missed.
            _client.Opened += openedHandler;
            _client.Error += errorHandler;
            _client.Open();
            return tcs.Task;
        }

        /// <summary>
        /// Emits true on open and false on close after a prior open, starting with false for new
        /// subscribers.
        /// </summary>
        public IObservable<bool> ConnectionStateChanged => _connectionSubscribers;

        /// <summary>
        /// Carries every error the current socket reports through the handler set in ConnectTo.
        /// </summary>
        public IObservable<Exception> Error => _errorSubscribers;

        public Task<GetServerVersionArgs.Response> GetServerVersion()
        {
            // Unlike the other commands it passes a third argument of 5 to Query; the rest leave
            // that parameter at its default.
            return Query<GetServerVersionArgs, GetServerVersionArgs.Response>(GetServerVersionArgs.Command, new GetServerVersionArgs(), 5);
        }

        public Task<ChangeSessionArgs.Response> ChangeSession(int eventId, int sessionId)
        {
            // Each command method below follows this shape: copy the parameters into a new Args
            // object and forward it with its Command constant, returning Query's task unchanged
            // with no checks of its own.
            return Query<ChangeSessionArgs, ChangeSessionArgs.Response>(ChangeSessionArgs.Command, new ChangeSessionArgs { EventId = eventId, SessionId = sessionId });
        }

        public Task<EndTimingForEventArgs.Response> EndTimingForEvent(int eventId, bool forceStopDecoder)
        {
            // The forceStopDecoder flag travels in the request as given; this client applies no
            // logic of its own to it.
            return Query<EndTimingForEventArgs, EndTimingForEventArgs.Response>(EndTimingForEventArgs.Command, new EndTimingForEventArgs { EventId = eventId, ForceStopDecoder = forceStopDecoder });
        }

        public Task<CompleteEventArgs.Response> CompleteEvent(int eventId, bool forceStopDecoder)
        {
            return Query<CompleteEventArgs, CompleteEventArgs.Response>(CompleteEventArgs.Command, new CompleteEventArgs { EventId = eventId, ForceStopDecoder = forceStopDecoder });
        }

        public Task<GetMissedLapsArgs.Response> GetMissedLaps()
        {
            return Query<GetMissedLapsArgs, GetMissedLapsArgs.Response>(GetMissedLapsArgs.Command, new GetMissedLapsArgs());
        }

        public Task<ChangeSessionDurationArgs.Response> ChangeSessionDuration(int sessionId, string duration, DurationDirectionInfo direction)
        {
            // Duration is passed as a string and direction as a separate value, both forwarded
            // unchanged, with no parsing on the client side.
            return Query<ChangeSessionDurationArgs, ChangeSessionDurationArgs.Response>(ChangeSessionDurationArgs.Command, new ChangeSessionDurationArgs { SessionId = sessionId, Duration = duration, Direction = direction });
        }

        public Task<SetRaceTimeVisibilityArgs.Response> SetRaceTimeVisibility(bool showRaceTime)
        {
            return Query<SetRaceTimeVisibilityArgs, SetRaceTimeVisibilityArgs.Response>(SetRaceTimeVisibilityArgs.Command, new SetRaceTimeVisibilityArgs() { ShowRaceTime = showRaceTime });
        }

        public Task<ChangeSessionTimingConfigurationArgs.Response> ChangeSessionTimingConfiguration(int? trackId, ClockStartMode clockStartMode, TimeStamp? minLaptime, int? startLapNumber)
        {
            // The three nullable parameters are forwarded as they are, so a null value is sent in
            // the request rather than being replaced by a default here.
            return Query<ChangeSessionTimingConfigurationArgs, ChangeSessionTimingConfigurationArgs.Response>(
                ChangeSessionTimingConfigurationArgs.Command,
                new ChangeSessionTimingConfigurationArgs
                {
                    TrackId = trackId,
                    ClockStartMode = clockStartMode,
                    MinLaptime = minLaptime,
                    StartLapNumber = startLapNumber
                }
            );
        }

        public Task<StartSessionArgs.Response> StartSession(int sessionId)
        {
            return Query<StartSessionArgs, StartSessionArgs.Response>(StartSessionArgs.Command, new StartSessionArgs { SessionId = sessionId });
        }

        public Task<FalseStartSessionArgs.Response> FalseStartSession(int sessionId, bool resetClock)
        {
            return Query<FalseStartSessionArgs, FalseStartSessionArgs.Response>(FalseStartSessionArgs.Command, new FalseStartSessionArgs { SessionId = sessionId, ResetClock = resetClock });
        }

        public Task<ResetClockArgs.Response> ResetClock(int sessionId)
        {
            return Query<ResetClockArgs, ResetClockArgs.Response>(ResetClockArgs.Command, new ResetClockArgs { SessionId = sessionId });
        }

        public Task<StartClockArgs.Response> StartClock(int sessionId)
        {
            return Query<StartClockArgs, StartClockArgs.Response>(StartClockArgs.Command, new StartClockArgs { SessionId = sessionId });
        }

        public Task<EndSessionArgs.Response> EndSession(int sessionId)
        {
            return Query<EndSessionArgs, EndSessionArgs.Response>(EndSessionArgs.Command, new EndSessionArgs { SessionId = sessionId });
        }

        public Task<CancelChequeredFlagArgs.Response> CancelChequeredFlag(int sessionId)
        {
            return Query<CancelChequeredFlagArgs, CancelChequeredFlagArgs.Response>(CancelChequeredFlagArgs.Command, new CancelChequeredFlagArgs { SessionId = sessionId });
        }

        public Task<RedFlagArgs.Response> RedFlag(int sessionId)
        {
            return Query<RedFlagArgs, RedFlagArgs.Response>(RedFlagArgs.Command, new RedFlagArgs { SessionId = sessionId });
        }

        public Task<StartYellowFlagArgs.Response> StartYellowFlag(int sessionId)
        {
            return Query<StartYellowFlagArgs, StartYellowFlagArgs.Response>(StartYellowFlagArgs.Command, new StartYellowFlagArgs { SessionId = sessionId });
        }

        public Task<EndYellowFlagArgs.Response> EndYellowFlag(int sessionId)
        {
            return Query<EndYellowFlagArgs, EndYellowFlagArgs.Response>(EndYellowFlagArgs.Command, new EndYellowFlagArgs { SessionId = sessionId });
        }

        public Task<StartNextArriveAndDriveRunArgs.Response> StartNextArriveAndDriveRun(int eventId)
        {
            return Query<StartNextArriveAndDriveRunArgs, StartNextArriveAndDriveRunArgs.Response>(StartNextArriveAndDriveRunArgs.Command, new StartNextArriveAndDriveRunArgs { EventId = eventId });
        }

        public Task<UpdateAutoPrintSettingsArgs.Response> UpdateAutoPrintSettings(int sessionId, short autoPrintInterval)
        {
            // The interval is a short and is forwarded unchanged; no range check is made before
            // sending.
            return Query<UpdateAutoPrintSettingsArgs, UpdateAutoPrintSettingsArgs.Response>(UpdateAutoPrintSettingsArgs.Command, new UpdateAutoPrintSettingsArgs { SessionId = sessionId, AutoPrintInterval = autoPrintInterval });
        }

        public Task<DeletePrinterArgs.Response> DeletePrinter(int printerId)
        {
            return Query<DeletePrinterArgs, DeletePrinterArgs.Response>(DeletePrinterArgs.Command, new DeletePrinterArgs { PrinterId = printerId });
        }

        public Task<UpdateCompetitorGroupOverridesArgs.Response> UpdateCompetitorGroupOverrides(
            int eventId,
            int championshipId,
            string numberBgColourOverride,
            string numberFgColourOverride,
            string noviceNumberBgColourOverride,
            string noviceNumberFgColourOverride,
            SubClassInfo[] subClasses,
            bool useTransponderMap)
        {
            // All four colour values are strings sent as given, and the subClasses array reference
            // is placed directly on the request object.
            return Query<UpdateCompetitorGroupOverridesArgs, UpdateCompetitorGroupOverridesArgs.Response>(UpdateCompetitorGroupOverridesArgs.Command,
                new UpdateCompetitorGroupOverridesArgs
                {
                    EventId = eventId,
                    ChampionshipId = championshipId,
                    NumberBgColourOverride = numberBgColourOverride,
                    NumberFgColourOverride = numberFgColourOverride,
                    NoviceNumberBgColourOverride = noviceNumberBgColourOverride,
                    NoviceNumberFgColourOverride = noviceNumberFgColourOverride,
                    SubClasses = subClasses,
                    UseTransponderMap = useTransponderMap
                });
        }

        public Task<CopyTranspondersFromEventArgs.Response> CopyTranspondersFromEvent(int originalEventId, int targetEventId, int[] championshipIds)
        {
            // Both event ids and the championship id array are sent together in one request; an
            // empty or null array is forwarded without any check here.
            return Query<CopyTranspondersFromEventArgs, CopyTranspondersFromEventArgs.Response>(CopyTranspondersFromEventArgs.Command,
                new CopyTranspondersFromEventArgs
                {
                    OriginalEventId = originalEventId,
                    TargetEventId = targetEventId,
                    ChampionshipIds = championshipIds
                });
        }

        public Task<RollbackToLapArgs.Response> RollbackToLap(int sessionId, int lapNumberToRollBackTo, RollbackModeInfo mode)
        {
            // The rollback target lap and mode are forwarded unchanged, with nothing validated
            // before sending.
            return Query<RollbackToLapArgs, RollbackToLapArgs.Response>(RollbackToLapArgs.Command, new RollbackToLapArgs
            {
                SessionId = sessionId,
                LapNumberToRollBackTo = lapNumberToRollBackTo,
                Mode = mode
            });
        }

        public Task<AddManualPassingArgs.Response> AddManualPassing(int sessionId, int? raceCompetitorId, RawTimeStamp? timeStamp)
        {
            // raceCompetitorId and timeStamp are nullable here, so a request can be sent with
            // either left null.
            return Query<AddManualPassingArgs, AddManualPassingArgs.Response>(AddManualPassingArgs.Command, new AddManualPassingArgs
            {
                SessionId = sessionId,
                RaceCompetitorId = raceCompetitorId,
                TimeStamp = timeStamp
            });
        }

        public Task<UpdateManualPassingTimestampArgs.Response> UpdateManualPassingTimestamp(int sessionId, int raceCompetitorId, long lapPassingId, RawTimeStamp timestamp)
        {
            // Unlike AddManualPassing, every field here is required, including a non-null
            // timestamp and the lap passing id as a long.
            return Query<UpdateManualPassingTimestampArgs, UpdateManualPassingTimestampArgs.Response>(UpdateManualPassingTimestampArgs.Command, new UpdateManualPassingTimestampArgs
            {
                SessionId = sessionId,
                RaceCompetitorId = raceCompetitorId,
                LapPassingId = lapPassingId,
                TimeStamp = timestamp
            });
        }

        public Task<AssignLapArgs.Response> AssignLap(int sessionId, long lapPassingId, int raceCompetitorId)
        {
            // Identifies the passing by its long id and the target competitor by race competitor
            // id, both within the given session.
            return Query<AssignLapArgs, AssignLapArgs.Response>(AssignLapArgs.Command, new AssignLapArgs
            {
                SessionId = sessionId,
                LapPassingId = lapPassingId,
                RaceCompetitorId = raceCompetitorId
            });
        }

        public Task<DeletePassingArgs.Response> DeletePassing(int sessionId, long passingId)
        {
            return Query<DeletePassingArgs, DeletePassingArgs.Response>(DeletePassingArgs.Command, new DeletePassingArgs { SessionId = sessionId, PassingId = passingId });
        }

        public Task<UpdateSessionInvestigatoryStateArgs.Response> UpdateSessionInvestigatoryState(
            int sessionId, InvestigatoryState sportingState, InvestigatoryState technicalState)
        {
            // Both sporting and technical states are always sent together, so updating one means
            // passing the current value of the other.
            return Query<UpdateSessionInvestigatoryStateArgs, UpdateSessionInvestigatoryStateArgs.Response>(
                UpdateSessionInvestigatoryStateArgs.Command, new UpdateSessionInvestigatoryStateArgs
                {
                    SessionId = sessionId,
                    SportingState = sportingState,
                    TechnicalState = technicalState
                });
        }

        public Task<UpdateSessionInvestigatoryCommentsArgs.Response> UpdateSessionInvestigatoryComments(
            int sessionId, string sportingComment, string technicalComment)
        {
            // As with the states above, both comments are sent in every request, and null strings
            // are forwarded as they are.
            return Query<UpdateSessionInvestigatoryCommentsArgs, UpdateSessionInvestigatoryCommentsArgs.Response>(
                UpdateSessionInvestigatoryCommentsArgs.Command, new UpdateSessionInvestigatoryCommentsArgs
                {
                    SessionId = sessionId,
                    SportingComment = sportingComment,
                    TechnicalComment = technicalComment
                });
        }

        public Task<ApplyMergeResultAdjustmentArgs.Response> ApplyMergeResultAdjustment(
            int eventId, int mergeId, int mergeResultId, int eventCompetitorId, double? adjustedPoints, double? adjustedChampPoints, string comment)
        {
            // The two nullable point values are forwarded as given, so null is sent when no
            // adjustment value is supplied.
            return Query<ApplyMergeResultAdjustmentArgs, ApplyMergeResultAdjustmentArgs.Response>(
                ApplyMergeResultAdjustmentArgs.Command, new ApplyMergeResultAdjustmentArgs
                {
                    EventId = eventId,
                    MergeId = mergeId,
                    MergeResultId = mergeResultId,
                    EventCompetitorId = eventCompetitorId,
                    AdjustedPoints = adjustedPoints,
                    AdjustedChampPoints = adjustedChampPoints,
                    Comment = comment
                });
        }

        public Task<SetTeamDriverArgs.Response> SetTeamDriver(int sessionId, int raceCompetitorId, string[] drivers)
        {
            // The drivers array is placed on the request under DriverNames without being copied or
            // checked.
            return Query<SetTeamDriverArgs, SetTeamDriverArgs.Response>(
                SetTeamDriverArgs.Command,
                new SetTeamDriverArgs
                {
                    SessionId = sessionId,
                    RaceCompetitorId = raceCompetitorId,
                    DriverNames = drivers
                });
        }

        public Task<SwitchCompetitorArgs.Response> SwitchCompetitor(
            int eventId, int sessionId, int currentRaceCompetitorId, int newEventCompetitorId)
        {
            // The current competitor is named by race competitor id and the replacement by event
            // competitor id, two different kinds of id.
            return Query<SwitchCompetitorArgs, SwitchCompetitorArgs.Response>(
                SwitchCompetitorArgs.Command,
                new SwitchCompetitorArgs
                {
                    EventId = eventId,
                    SessionId = sessionId,
                    CurrentRaceCompetitorId = currentRaceCompetitorId,
                    NewEventCompetitorId = newEventCompetitorId
                });
        }

        public Task<AddChampionshipCompetitorsArgs.Response> AddChampionshipCompetitors(
            int championshipId, AddChampionshipCompetitorsInfo[] competitors)
        {
            // The competitors array goes into the request as given, so an empty array still
            // produces a request.
            return Query<AddChampionshipCompetitorsArgs, AddChampionshipCompetitorsArgs.Response>(
                AddChampionshipCompetitorsArgs.Command,
                new AddChampionshipCompetitorsArgs
                {
                    ChampionshipId = championshipId,
                    Competitors = competitors
                });
        }

        public Task<SetSafetyLightArgs.Response> SetSafetyLight(int flagPointId, SafetyLightState state)
        {
            // The request is built into a local first, but it is sent through Query the same way
            // as every other command.
            var args = new SetSafetyLightArgs { FlagPointId = flagPointId, State = state };
            return Query<SetSafetyLightArgs, SetSafetyLightArgs.Response>(SetSafetyLightArgs.Command, args);
        }

        public Task<AddBreakArgs.Response> AddBreak(int eventId, string name, DateTime startTime, DateTime endTime)
        {
            // Start and end times are DateTime values forwarded as given; no ordering of start
            // before end is checked here.
            return Query<AddBreakArgs, AddBreakArgs.Response>(
                AddBreakArgs.Command,
                new AddBreakArgs
                {
                    EventId = eventId,
                    Name = name,
                    StartTime = startTime,
                    EndTime = endTime
                });
        }

        public Task<UpdateBreakArgs.Response> UpdateBreak(int eventId, int breakId, string name, DateTime startTime, DateTime endTime)
        {
            // Takes the same fields as AddBreak plus the breakId that selects which break to
            // change.
            return Query<UpdateBreakArgs, UpdateBreakArgs.Response>(
                UpdateBreakArgs.Command,
                new UpdateBreakArgs
                {
                    EventId = eventId,
                    BreakId = breakId,
                    Name = name,
                    StartTime = startTime,
                    EndTime = endTime
                });
        }

        public Task<DeleteBreakArgs.Response> DeleteBreak(int eventId, int breakId)
        {
            // Sends both the event id and the break id, matching the pair UpdateBreak and GetBreak
            // use.
            return Query<DeleteBreakArgs, DeleteBreakArgs.Response>(
                DeleteBreakArgs.Command,
                new DeleteBreakArgs
                {
                    EventId = eventId,
                    BreakId = breakId
                });
        }

        public Task<GetBreakArgs.Response> GetBreak(int eventId, int breakId)
        {
            // A read request using the same id pair; its Response type, not this method, defines
            // what comes back.
            return Query<GetBreakArgs, GetBreakArgs.Response>(
                GetBreakArgs.Command,
                new GetBreakArgs
                {
                    EventId = eventId,
                    BreakId = breakId
                });
        }
    }
}
