/*
 * Drives a networked flag display over TCP by sending it one JSON command per line and reading
 * back a JSON reply. Callers use ShowNotification and ShowInfo, which turn a notification type or
 * text into a command object. Every request then goes through SendCommand<TResponse>, which puts
 * the JSON and two completion callbacks on a queue. A single loop started by Start takes items off
 * that queue in order, connects when needed through TryConnect, writes the line and waits up to
 * two seconds for a reply. It then resolves or fails the caller's task after at most three
 * attempts. While MaintainConnection is true, a ten-second ping timer refreshes the client's
 * version details; state changes are published as strings through a BehaviorSubject, and Stop
 * cancels the loop, drops the timer and closes the connection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using Newtonsoft.Json;

using RaceManagement.Timing.Engine.LedSynergy;
using RaceManagement.Timing.Engine.Notification;

namespace RaceManagement.Timing.Engine
{
    /// <summary>
    /// Expected use: set Address and Enabled, call Start, then send notifications, and finish with
    /// Stop or Dispose. Enabled only gates ShowNotification and ShowInfo; pings and the CLEAR
    /// command are queued whether or not the display is enabled.
    /// </summary>
    public class PrivenexEFlagNotificationDisplay : IDriverNotificationDisplay
    {
        #region Helpers
        /// <summary>
        /// Used twice in TryConnect: as the time limit for the connect attempt and as the socket's
        /// send and receive timeouts, both 2500 ms.
        /// </summary>
        private static readonly TimeSpan _connectTimeout = TimeSpan.FromMilliseconds(2500);
#pragma warning disable CS8618
        /// <summary>
        /// Shape of the reply to PING. Ping parses Version with Version.TryParse, so a reply whose
        /// version text does not parse leaves ClientVersion null.
        /// </summary>
        [DataContract]
        private class PingResponse
        {
            [JsonProperty("ver")]
            public string? Version { get; set; }

            [JsonProperty("os")]
            public string? OsPlatform { get; set; }

            [JsonProperty("os_ver")]
            public string? OsVer { get; set; }

            [JsonProperty("size")]
            public string? DisplaySize { get; set; }
        }

        /// <summary>
        /// Shape of the reply to ordinary commands. SendCommand(object) reads State and QueueSize
        /// from it to decide whether to log a warning.
        /// </summary>
        [DataContract]
        private class CmdResponse
        {
            [JsonProperty("command")]
            public string? Command { get; set; }

            [JsonProperty("state")]
            public string? State { get; set; }

            [JsonProperty("queue")]
            public int QueueSize { get; set; }

            [JsonProperty("error")]
            public string? Error { get; set; }

        }
#pragma warning restore CS8618        
        #endregion

        /// <summary>
        /// Values published are "disabled", "disconnected", "connected" and "errored". A
        /// BehaviorSubject replays the latest value to new subscribers, and CurrentState reads it
        /// back to suppress repeated error reports.
        /// </summary>
        private readonly BehaviorSubject<string> _stateChanged = new BehaviorSubject<string>("disabled");
        private readonly ILogger _logger;
        private readonly IMessenger _messenger;

        private bool _enabled;
        private readonly Guid _id = Guid.NewGuid();
        private CancellationTokenSource _cancellationToken;
        /// <summary>
        /// Each entry holds the JSON line, the type to deserialize the reply into, a success
        /// callback that receives the reply object or null, and a failure callback. The
        /// ConcurrentQueue backing keeps entries first-in, first-out, so commands reach the display
        /// in the order they were requested.
        /// </summary>
        private readonly BlockingCollection<Tuple<string, Type, Action<object>, Action<Exception>>> _sendQueue =
            new BlockingCollection<Tuple<string, Type, Action<object>, Action<Exception>>>(
                new ConcurrentQueue<Tuple<string, Type, Action<object>, Action<Exception>>>());
        /// <summary>
        /// Set by TryConnect and cleared together with both streams by CleanupConnection; null
        /// whenever no connection is open, which makes ProcessQueue reconnect.
        /// </summary>
        private TcpClient? _client;
        private StreamWriter? _streamWriter;
        private StreamReader? _streamReader;
        /// <summary>
        /// Null means no timer is running; CreatePingTimer checks this so that it never starts a
        /// second timer.
        /// </summary>
        private IDisposable? _pingTimer;
        private bool _maintainConnection;

        public PrivenexEFlagNotificationDisplay(ILogger logger, IMessenger messenger)
        {
            _logger = logger;
            _messenger = messenger;
            // ShowRunningTime is the only flag that defaults to true; the other bool properties
            // start false.
            ShowRunningTime = true;
        }

        public bool ShowKnob { get; set; }
        public bool ShowRunningTime { get; set; }
        public string InfoTextColour { get; set; }
        public bool ShowClockWhenIdle { get; set; }

        public int HoldTime { get; set; }

        public IList<int> Filter { get; set; }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                // Enabling publishes "disconnected" rather than "connected" because no connection
                // is opened here; "connected" appears only after a ping or command succeeds.
                _stateChanged.OnNext(!value ? "disabled" : "disconnected");
            }
        }

        public bool MaintainConnection
        {
            get => _maintainConnection;
            set
            {
                _maintainConnection = value;
                // Turning this off first queues CLEAR and an empty running-time message, then
                // disposes the timer. It closes the connection only if the timer continuation did
                // not fault. The first continuation runs however ClearScreen ends, and its task
                // completes only after the queue loop has handled both clear commands.
                if (!value)
                {
                    _logger.Info("MaintainConnection = false - Closing up connection");
                    ClearScreen()
                            .ContinueWith(t =>
                            {
                                _pingTimer.SafeDispose();
                                _pingTimer = null;
                                _logger.Info("_pingTimer disposed & set to null");
                            })
                        .ContinueWith(t => { CleanupConnection(); }, TaskContinuationOptions.NotOnFaulted);
                }
                else
                {
                    _logger.Info("MaintainConnection = true - Creating connection");
                    // The backing field is assigned before this call, which matters because
                    // CreatePingTimer creates nothing while MaintainConnection is false.
                    CreatePingTimer();
                }
            }
        }

        public bool CanEnable { get; set; }
        public string Name { get; set; }
        public IObservable<string> State => _stateChanged;
        public string LastError { get; private set; }
        public string LastWarning { get; private set; }
        public Version? ClientVersion { get; private set; }
        public string? ClientPlatform { get; private set; }
        public string? ClientOsVersion { get; private set; }
        public string? DisplaySize { get; private set; }
        /// <summary>
        /// Builds a multi-line summary. For example, Address "host:6854", version 1.2 and platform
        /// "linux" with OS version "5.10" gives "host:6854", then "Ver: 1.2", then "OS: linux
        /// (5.10)". The parentheses appear even when the OS version is empty.
        /// </summary>
        public string ConnectionDetails
        {
            get
            {
                var state = new StringBuilder(Address);
                if (ClientVersion != null)
                    state.AppendFormat("{0}Ver: {1}", Environment.NewLine, ClientVersion);
                if (!string.IsNullOrWhiteSpace(ClientPlatform))
                    state.AppendFormat("{0}OS: {1} ({2})", Environment.NewLine, ClientPlatform, ClientOsVersion);
                return state.ToString();
            }
        }

        /// <summary>
        /// Order matters: the queue loop has to be running before the warm-up ping, because Ping
        /// waits for the loop to handle its request.
        /// </summary>
        public void Start()
        {
            _cancellationToken = new CancellationTokenSource();
            // StartNew is given an async lambda, so LongRunning covers only the work before the
            // first await. The loop's own task is not stored, and the token source created above
            // is what Stop later cancels.
            Task.Factory.StartNew(async () => await ProcessQueue(_cancellationToken.Token), _cancellationToken.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            CreatePingTimer();
            // A single immediate ping, so the connection is opened and client details are filled
            // in without waiting ten seconds for the first timer tick.
            Task.Run(async () =>
            {
                try
                {
                    await Ping();
                }
                catch (Exception)
                {
                    // suck it up cos it's a attempt to warm up the connection
                }
            });
            
        }

        /// <summary>
        /// Observable.Interval first fires after ten seconds, not straight away. Each tick queues a
        /// PING, and Ping catches its own exceptions, so the async subscriber does not throw.
        /// </summary>
        private void CreatePingTimer()
        {
            if (_pingTimer == null && MaintainConnection)
            {
                _pingTimer = Observable
                    .Interval(TimeSpan.FromSeconds(10))
                    .Subscribe(async x => await Ping());
                _logger.Info("_pingTimer created");
            }
            else
                _logger.Info($"Skipped _pingTimer creation [_pingTimer={(_pingTimer == null ? "Null" : "Not Null")}, MaintainConnection={MaintainConnection}]");
        }

        /// <summary>
        /// BehaviorSubject.Value throws once the subject has been disposed or has completed with an
        /// error. In that case null is returned, so the comparisons in TryConnect still work.
        /// </summary>
        private string? CurrentState
        {
            get
            {
                try { return _stateChanged.Value; }
                catch (Exception) { return null; }
            }
        }

        /// <summary>
        /// Always drops any existing connection first. It returns false instead of throwing, so
        /// ProcessQueue can count a failed connect as a used attempt.
        /// </summary>
        private async Task<bool> TryConnect()
        {
            CleanupConnection();
            bool result;
            try
            {
                _logger.DebugFormat("Attempting to connect to eflag at {0}", Address);

                // Address is "host" or "host:port". For example, "display.local" connects to port
                // 6854 and "display.local:7000" to port 7000. A port that does not parse throws
                // FormatException, which the general catch below turns into LastError.
                var parts = Address.Split(new[] { ':' });
                var host = parts[0];
                var port = parts.Length > 1 ? int.Parse(parts[1]) : 6854;
                // Create the client with a send and receive timeout, and connect with a timeout
                _client = new TcpClient
                {
                    SendTimeout = (int)_connectTimeout.TotalMilliseconds,
                    ReceiveTimeout = (int)_connectTimeout.TotalMilliseconds
                };
                
                // The connect is raced against a 2.5-second delay. On timeout the client is
                // disposed and false is returned without changing LastError or the published
                // state, so a timeout alone does not publish "errored".
                var timeoutTask = Task.Delay(_connectTimeout);
                var connectTask = _client.ConnectAsync(host, port);

                await Task.WhenAny(connectTask, timeoutTask);

                if (!connectTask.IsCompleted || !_client.Connected)
                {
                    _logger.InfoFormat("Attempt to connect to elfag controller timed out");
                    _client?.Dispose();
                    _client = null;
                    return false;
                }

                if (_client == null)
                    return false;
        
                // Both streams wrap the same network stream. The writer does not flush on its own,
                // so ProcessQueue flushes after every line.
                _streamWriter = new StreamWriter(_client.GetStream());
                _streamReader = new StreamReader(_client.GetStream());
                
                result = true;
            }
            catch (SocketException e)
            {
                // Only raise errored state when there is a difference in error,
                // otherwise this will be called on every call to ShowProgram
                var msg = "Unable to connect to eflag";
                // The check compares both the message and the current state. A success in between,
                // which clears LastError and publishes "connected", lets the next failure be
                // logged and published again.
                if (LastError != msg || CurrentState != "errored")
                {
                    _logger.Error("Unable to connect to eflag", e);
                    LastError = "Unable to connect to eflag";
                    _stateChanged.OnNext("errored");
                }
                // Leaving _client null makes the next attempt in ProcessQueue call TryConnect
                // again.
                _client?.Dispose();
                _client = null;
                result = false;
            }
            catch (Exception e)
            {
                // Only raise errored state when there is a difference in error,
                // otherwise this will be called on every call to ShowProgram
                if (LastError != e.Message || CurrentState != "errored")
                {
                    _logger.Error("Unable to connect to eflag", e);
                    LastError = e.Message;
                    _stateChanged.OnNext("errored");
                }
                _client?.Dispose();
                _client = null;
                result = false;
            }

            return result;
        }

        /// <summary>
        /// The early return keeps "Connection closed" from being logged on every TryConnect when
        /// nothing was open. Each dispose has its own try, so a failure in one still lets the
        /// others run, and all three fields are nulled in any case.
        /// </summary>
        private void CleanupConnection()
        {
            if (_streamReader == null && _streamWriter == null && _client == null)
                return;
            try
            {
                try { _streamWriter?.SafeDispose(); }
                catch (Exception) { }
                try { _streamReader?.SafeDispose(); }
                catch (Exception) { }
                _client?.SafeDispose();
            }
            catch (Exception e)
            {
                _logger.Warn("Error cleaning up existing client", e);
            }
            _streamReader = null;
            _streamWriter = null;
            _client = null;
            _logger.Info("Connection closed");
        }

        /// <summary>
        /// Queues a PING and waits for the queue loop. A null reply, meaning no answer within two
        /// seconds or text that would not deserialize, leaves the client details and state
        /// unchanged. Failures after all retries arrive here as exceptions and are only logged as
        /// warnings.
        /// </summary>
        public async Task Ping()
        {
            try
            {
                var resp = await SendCommand<PingResponse>(new { command = "PING" });
                if (resp != null)
                {
                    try 
                    {                    
                        // Version.TryParse needs two to four numeric parts. For example, "1.4.2"
                        // gives 1.4.2, while "1" does not parse and sets ClientVersion to null.
                        ClientVersion = Version.TryParse(resp.Version, out var ver) ? ver : null;
                        ClientPlatform = resp.OsPlatform;
                        ClientOsVersion = resp.OsVer;
                        DisplaySize = resp.DisplaySize;                        
                        _logger.DebugFormat("Client: ver:{0}, platform:{1}, osVer:{2}", resp.Version, resp.OsPlatform, resp.OsVer);
                        // A successful ping is one of the places that publishes "connected" and
                        // clears LastError; the other two are ShowNotification and ShowInfo.
                        _stateChanged.OnNext("connected");
                        LastError = string.Empty;
                    }
                    catch (Exception)
                    {
                        _logger.Warn($"Unable to deserialize ping response {resp.ToString()}");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Warn("Error pinging efalg [" + e.Message + "]");
            }
        }

        /// <summary>
        /// Cancelling makes the queue loop stop at its next cancellation check. If the loop is
        /// blocked in TryTake, the token makes TryTake throw OperationCanceledException, which ends
        /// the loop task.
        /// </summary>
        public void Stop()
        {
            _logger.Info("Stopping eflag");
            _cancellationToken?.Cancel(false);
            _pingTimer.SafeDispose();
            _pingTimer = null;
            CleanupConnection();
            LastError = string.Empty;
            _stateChanged.OnNext("disabled");
            _logger.Info("eflag stopped");
        }

        /// <summary>
        /// ShowNotification reports failures in its result instead of throwing, so this catch
        /// mainly covers Task.Delay. Task.Delay throws ArgumentOutOfRangeException for a negative
        /// delay other than -1 ms.
        /// </summary>
        public async Task Test(TimeSpan delay)
        {
            try
            {                
                await ShowNotification(DriverNotificationType.FlashingGreenFlag, null, null, string.Empty);
                await Task.Delay(delay);
                await ShowNotification(DriverNotificationType.None, null, null, string.Empty);
            }
            catch (Exception ex)
            {
                _logger.Error("Test failed.", ex);
            }
        }

        #region Address
        /// <summary>
        /// Read fresh on every TryConnect, so a new value takes effect the next time a connection
        /// is opened.
        /// </summary>
        public string Address { get; set; }
        #endregion

        #region BaudRate
        public BaudRate BaudRate { get; set; }
        #endregion

        #region ControllerId
        public int ControllerId { get; set; }
        #endregion

        #region AutoLastLap
        public bool AutoLastLap { get; set; }
        #endregion

        #region LastLapOverridesWarnings
        public bool LastLapOverridesWarnings { get; set; }
        #endregion

        #region AutoChequeredFlag        
        public bool AutoChequeredFlag { get; set; }
        #endregion

        #region ChequeredFlagOverridesWarnings
        public bool ChequeredFlagOverridesWarnings { get; set; }
        #endregion

        #region AutoFalseStart
        public bool AutoFalseStart { get; set; }
        #endregion

        #region NumberColourOption
        public EflagNumberColourOption NumberColourOption { get; set; }
        #endregion

        #region ShowNotification
        /// <summary>
        /// Returns a success flag and the exception rather than throwing. When disabled it returns
        /// (false, null) and sends nothing. Each number tuple carries display text in Item1, text
        /// colour in Item2 and background colour in Item3, which SendDriverCommand maps into the
        /// JSON.
        /// </summary>
        public async Task<Tuple<bool, Exception>> ShowNotification(
                DriverNotificationType notificationType,
                Tuple<string, string, string> firstNumber,
                Tuple<string, string, string> secondNumber,
                string comment)
        {
            if (!Enabled)
                return Tuple.Create(false, (Exception)null);

            try
            {
                // None returns before the state update further down, so clearing the display never
                // publishes "connected" or clears LastError. The CLEAR reply is not checked
                // either.
                if (notificationType == DriverNotificationType.None)
                {
                    // Ech! Hate doing things like this, but Clear is what a dev would expect
                    _logger.DebugFormat("Clearing display");
                    await ClearNotification();
                    return Tuple.Create(true, (Exception)null);
                }
                _logger.InfoFormat("Showing notification {0} [{1},{2}]", notificationType, firstNumber, secondNumber);

                // Flashing and stationary variants share one command and differ only in the flash
                // field. For example, FlashingBlueFlag sends {"command":"BLUE_FLAG","flash":true}
                // and StationaryBlueFlag sends {"command":"BLUE_FLAG"}. Penalty, KerbPenalty and
                // ContactPenalty all send PENALTY.
                switch (notificationType)
                {
                    case DriverNotificationType.BattenburgFlag:
                        await SendCommand("BATTENBURG_FLAG");
                        break;
                    case DriverNotificationType.BlackFlag:
                        await SendDriverCommand("BLACK_FLAG", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.FlashingBlueFlag:
                        await SendCommand("BLUE_FLAG", true);
                        break;
                    case DriverNotificationType.StationaryBlueFlag:
                        await SendCommand("BLUE_FLAG");
                        break;
                    case DriverNotificationType.FlashingWhiteFlag:
                        await SendCommand("WHITE_FLAG", true);
                        break;
                    case DriverNotificationType.StationaryWhiteFlag:
                        await SendCommand("WHITE_FLAG");
                        break;
                    case DriverNotificationType.ChequeredFlag:
                        await SendCommand("CHEQUERED_FLAG");
                        break;
                    case DriverNotificationType.ConePenalty:
                        await SendDriverCommand("CONE_PENALTY", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.Penalty:
                    case DriverNotificationType.KerbPenalty:
                    case DriverNotificationType.ContactPenalty:
                        await SendDriverCommand("PENALTY", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.Cones:
                        await SendDriverCommand("WARN_CONE", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.Contact:
                        await SendDriverCommand("WARN_CONTACT", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.OTY:
                        await SendDriverCommand("WARN_OTY", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.FalseStart:
                        await SendCommand("FALSE_START", true);
                        break;
                    case DriverNotificationType.Warning:
                        await SendDriverCommand("WARNING", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.FlashingGreenFlag:
                        await SendCommand("GREEN_FLAG", true);
                        break;
                    case DriverNotificationType.StationaryGreenFlag:
                        await SendCommand("GREEN_FLAG");
                        break;
                    case DriverNotificationType.Kerbs:
                        await SendDriverCommand("WARN_KERB", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.Flags:
                        await SendDriverCommand("WARN_FLAGS", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.TrackLimits:
                        await SendDriverCommand("WARN_TRKLIM", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.Mechanical:
                        await SendDriverCommand("MECHANICAL", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.Knob:
                        await SendDriverCommand("KNOB", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.Visor:
                        await SendDriverCommand("VISOR", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.FlashingRedFlag:
                        await SendCommand("RED_FLAG", true);
                        break;
                    case DriverNotificationType.StationaryRedFlag:
                        await SendCommand("RED_FLAG");
                        break;
                    case DriverNotificationType.SlipperyFlag:
                        await SendCommand("SLIPPERY_FLAG", true);
                        break;
                    case DriverNotificationType.StationaryYellowFlag:
                        await SendCommand("YELLOW_FLAG");
                        break;
                    case DriverNotificationType.FlashingYellowFlag:
                        await SendCommand("YELLOW_FLAG", true);
                        break;
                    case DriverNotificationType.LastLap:
                        await SendCommand("FINAL_LAP");
                        break;
                    case DriverNotificationType.ShowText:
                        // Because comment is a string, this call binds to the (string, string)
                        // overload. A null or empty comment drops the text field, so the message
                        // becomes {"command":"MESSAGE"}.
                        await SendCommand("MESSAGE", comment);
                        break;
                    // TimeAndTemp sends nothing, but still reports success and "connected" below.
                    case DriverNotificationType.TimeAndTemp:
                        break;
                    case DriverNotificationType.GreenLights:
                        await SendCommand("START_LIGHTS");
                        break;
                    case DriverNotificationType.FormationLights:
                        await SendCommand("FORMATION_LIGHTS");
                        break;
                    case DriverNotificationType.RedLights:
                        await SendCommand("RED_LIGHTS");
                        break;
                    case DriverNotificationType.CikStartLights:
                        await SendCommand("CIK_START_LIGHTS");
                        break;
                    case DriverNotificationType.CikStartAbort:
                        await SendCommand("CIK_START_ABORT");
                        break;
                    case DriverNotificationType.PoleDriverSlowDown:
                        await SendCommand("POLD_DRIVER_SLOW");
                        break;
                    case DriverNotificationType.SlowDown:
                        await SendCommand("SLOW_DOWN");
                        break;
                    case DriverNotificationType.StayInFormation:
                        await SendCommand("STAY_IN_FORMATION");
                        break;
                    case DriverNotificationType.EnginesOff:
                        await SendCommand("ENGINES_OFF");
                        break;
                    case DriverNotificationType.StartEngines:
                        await SendCommand("START_ENGINES");
                        break;
                    case DriverNotificationType.CikMoveOver:
                        await SendCommand("CIK_MOVE_OVER", true);
                        break;
                    case DriverNotificationType.UnderInvestigation:
                        await SendDriverCommand("UNDER_INVESTIGATION", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.DriveThrough:
                        await SendDriverCommand("DRIVE_THROUGH", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.FuelBayOpen:
                        await SendCommand("FUEL_OPEN");
                        break;
                    case DriverNotificationType.FuelBayClosed:
                        await SendCommand("FUEL_CLOSED");
                        break;
                    case DriverNotificationType.NationalFlag:
                        await SendCommand("NAT_FLAG");
                        break;
                    case DriverNotificationType.Blocking:
                        await SendDriverCommand("BLOCKING", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.CalmDown:
                        await SendDriverCommand("CALM_DOWN", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.NoFurtherAction:
                        await SendDriverCommand("NO_ACTION", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.Pedals:
                        await SendDriverCommand("PEDALS", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.Weaving:
                        await SendDriverCommand("WEAVING", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.Abc:
                        await SendDriverCommand("ABC", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.ComeIn:
                        await SendDriverCommand("COME_IN", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.Service:
                        await SendDriverCommand("SERVICE", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.NoBumping:
                        await SendDriverCommand("NO_BUMPING", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.SlowBoard:
                        await SendCommand("SLOW");
                        break;
                    case DriverNotificationType.ClearGrid:
                        await SendCommand("CLEAR_GRID");
                        break;
                    case DriverNotificationType.TxFail:
                        await SendDriverCommand("TX_FAIL", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.PenaltyThreeSeconds:
                        await SendDriverCommand("3S_PENALTY", firstNumber, secondNumber);
                        break;
                    case DriverNotificationType.PenaltyFiveSeconds:
                        await SendDriverCommand("5S_PENALTY", firstNumber, secondNumber);
                        break;
                    default:
                        // The general catch below handles this exception, so an unmapped type
                        // returns (false, DriverNotificationException) and also sends a
                        // DriverNotificationError through the messenger.
                        throw new ArgumentException("No program for requested notification " + notificationType,
                            nameof(notificationType));
                }

                // This is reached once the queued command's task has completed. That includes the
                // case where the display gave no reply within two seconds, and the case where it
                // replied with a State other than "OK", which SendCommand(object) only logs.
                LastError = string.Empty;
                _stateChanged.OnNext("connected");

                return Tuple.Create(true, (Exception)null);
            }
            catch (DriverNotificationException ex)
            {
                // A DriverNotificationException is returned unchanged and not sent through the
                // messenger.
                LastError = ex.Message;
                _stateChanged.OnNext("errored");
                _logger.Error("Error showing notification", ex);
                return Tuple.Create(false, (Exception)ex);
            }
            catch (Exception ex)
            {
                // Other failures, such as the queue loop's "Unable to connect to eflag", are both
                // broadcast through the messenger and wrapped in a DriverNotificationException.
                // The wrapper carries the notification type and the text of both driver numbers.
                LastError = ex.Message;
                _stateChanged.OnNext("errored");
                _logger.Error("Error showing notification", ex);
                _messenger.Send(
                    new DriverNotificationError(notificationType, firstNumber?.Item1, secondNumber?.Item1,
                        ex.Message));
                return Tuple.Create(false,
                    (Exception)new DriverNotificationException(notificationType, firstNumber?.Item1, secondNumber?.Item1,
                        ex.Message, ex));
            }
        }

        /// <summary>
        /// Sends the text as a RUNNING_TIME command with text2 always empty. ClearScreen calls it
        /// with empty strings to blank that area. Unlike ShowNotification, a failure here sends
        /// nothing through the messenger.
        /// </summary>
        public async Task<Tuple<bool, Exception>> ShowInfo(string text, string colour)
        {
            if (!Enabled)
                return Tuple.Create(false, (Exception)null);

            try
            {
                await SendCommand(new { command = "RUNNING_TIME", text = text, text2 = string.Empty, colour = colour });

                LastError = string.Empty;
                _stateChanged.OnNext("connected");

                return Tuple.Create(true, (Exception)null);
            }
            catch (DriverNotificationException ex)
            {
                LastError = ex.Message;
                _stateChanged.OnNext("errored");
                _logger.Error("Error showing notification", ex);
                return Tuple.Create(false, (Exception)ex);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                _stateChanged.OnNext("errored");
                _logger.Error("Error showing notification", ex);
                return Tuple.Create(false, new Exception("Failed to show runing time on eflag", ex));
            }
        }
        #endregion

        #region SendCommand
        /// <summary>
        /// When flash is set, the object gains "flash": true; otherwise the field is left out
        /// entirely. For example, ("RED_FLAG", true) serializes as
        /// {"command":"RED_FLAG","flash":true}.
        /// </summary>
        private async Task SendCommand(string command, bool flash = false, string text = null)
        {
            if (flash)
                await SendCommand(new { command = command, flash = true });
            else
                await SendCommand(new { command = command });
        }

        private async Task SendCommand(string command, string text)
        {
            if (string.IsNullOrEmpty(text))
                await SendCommand(new { command = command });
            else
                await SendCommand(new { command = command, text = text });
        }

        /// <summary>
        /// Missing texts become empty strings, so text1 and text2 are always present. Missing
        /// colours stay null, and Newtonsoft writes them as JSON null by default. For example,
        /// ("BLACK_FLAG", ("42","white","red"), null) gives text1 "42", text2 "", colour1 "white",
        /// bgColour1 "red", and null for colour2 and bgColour2.
        /// </summary>
        private async Task SendDriverCommand(string command, Tuple<string, string, string> text1, Tuple<string, string, string> text2)
        {
            await SendCommand(new
            {
                command = command,
                text1 = text1?.Item1 ?? string.Empty,
                text2 = text2?.Item1 ?? string.Empty,
                colour1 = text1?.Item2,
                bgColour1 = text1?.Item3,
                colour2 = text2?.Item2,
                bgColour2 = text2?.Item3
            });
        }

        /// <summary>
        /// Reads the reply as a CmdResponse. "OK" with more than one queued item logs a backlog
        /// warning, and any other State logs the command and its error. A null reply logs nothing,
        /// and failures from the queue propagate to the caller.
        /// </summary>
        private async Task SendCommand(object msg)
        {
            var resp = await SendCommand<CmdResponse>(msg);
            if (resp != null && resp.State == "OK" && resp.QueueSize > 1)
            {
                _logger.WarnFormat("Eflag queue size {0}", resp.QueueSize);
            }
            else if (resp != null && resp.State != "OK")
            {
                _logger.WarnFormat("Eflag error processing command {0} [{1}]", resp.Command, resp.Error);
            }
        }

        /// <summary>
        /// The message is serialized at call time, on the caller's thread, and the returned task
        /// completes only when ProcessQueue handles the entry, so nothing completes until Start has
        /// run. The TaskCompletionSource is created without options, so code awaiting it can resume
        /// inline on the queue loop's thread.
        /// </summary>
        private Task<TResponse> SendCommand<TResponse>(object msg) where TResponse : class
        {
            var json = JsonConvert.SerializeObject(msg);
            var tcs = new TaskCompletionSource<TResponse>();
            Action<object> completeSuccess = o => { tcs.SetResult((TResponse)o); };
            Action<Exception> completeError = e => { tcs.SetException(e); };
            _sendQueue.Add(Tuple.Create(json, typeof(TResponse), completeSuccess, (Action<Exception>)completeError));
            return tcs.Task;
        }

        /// <summary>
        /// Handles one entry at a time, and each entry gets up to three attempts. The 5-second wait
        /// on TryTake lets the loop recheck cancellation even when no commands arrive.
        /// </summary>
        private async Task ProcessQueue(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // Passing the token makes TryTake throw OperationCanceledException if Stop cancels
                // while it is waiting. That ends the loop by exception, not through the while
                // condition.
                if (_sendQueue.TryTake(out var qe, 5000, ct))
                {
                    if (ct.IsCancellationRequested)
                        break;
                    var data = qe.Item1; 
                    _logger.DebugFormat("Sending message {0}", data);
                    var attempt = 1;
                    var ok = false;
                    // Every attempt either succeeds and breaks out, or uses up one count. For
                    // example, two failed connects followed by a connect and write that succeed on
                    // attempt 3 still ends with ok set.
                    while (attempt <= 3 && !ct.IsCancellationRequested)
                    {
                        // TcpClient.Connected reflects the last socket operation, so a dropped
                        // peer is often noticed only when the write or read below throws.
                        if (_client == null || !_client.Connected)
                        {
                            if (!await TryConnect())
                            {
                                attempt++;
                                continue;
                            }
                        }
                        try
                        {
                            // Each command is one JSON document terminated by a newline.
                            _streamWriter!.WriteLine(data);
                            _streamWriter.Flush();

                            try
                            {
                                // Wait for a response to be received
                                var buffer = new char[512];
                                var responseTask = _streamReader!.ReadAsync(buffer, 0, 512);
                                // If Stop cancels during this wait, the delay task ends in the
                                // cancelled state. WhenAny still returns normally, and the reply
                                // is treated as missing.
                                await Task.WhenAny(responseTask, Task.Delay(2000, ct));
                                object? response = null;

                                if (responseTask.IsCompleted)
                                {
                                    // Get the response and deserialize
                                    var received = new string(buffer, 0, responseTask.Result);
                                    _logger.DebugFormat("Response {0} reveiced", received);
                                    try
                                    {
                                        response = JsonConvert.DeserializeObject(received, qe.Item2);
                                    }
                                    catch (JsonException)
                                    {
                                        // we may or may not care about a deserialize exception
                                        // depending on what was sent
                                    }
                                }
                                else
                                {
                                    _logger.Warn("No response received from eflag within 2 seconds");
                                }

                                // A missing or undecodable reply is still passed to the success
                                // callback, as null. Ping and SendCommand(object) both check for
                                // null before using it.
                                qe.Item3(response);

                                ok = true;
                                break;
                            }
                            catch (AggregateException e)
                            {
                                // Unwrapping the AggregateException lets the outer catches below
                                // see the underlying IOException or InvalidOperationException.
                                if (e.InnerException != null)
                                    throw e.InnerException;
                                else
                                    throw;
                            }
                        }
                        catch (InvalidOperationException ex)
                        {
                            // ObjectDisposedException derives from InvalidOperationException, so
                            // writing to a disposed stream also ends up here. The connection is
                            // closed so that the next attempt reconnects.
                            CleanupConnection(attempt, ex.Message);
                        }
                        catch (IOException ex)
                        {
                            // An IOException on write or read drops the connection so that the
                            // next attempt opens a new one.
                            CleanupConnection(attempt, ex.Message);
                        }
                        // This catches General socket errors and also that annoying 'Cannot write into a socket
                        // that is shutting down' errors
                        catch (Exception ex)
                        {
                            // Unlike the two handlers above, this one keeps the current
                            // connection, so the next attempt reuses it.
                            if (attempt < 3)
                                _logger.WarnFormat("ShowProgram attempt {0} failed with code {1}]. Retrying.....", attempt, ex.Message);
                            else
                                _logger.ErrorFormat("Play Program [{0}] failed with error {1}", data, ex.Message);
                        }
                        // The connect-failure path increments the count separately and skips this
                        // line, so each path uses exactly one attempt.
                        attempt++;
                    }
                    // The failure message depends on why the attempts ran out: cancellation, a
                    // live connection on which every attempt failed, or no connection at all.
                    // Callers receive it as the exception of their awaited task.
                    if (!ok)
                    {
                        if (ct.IsCancellationRequested)
                            qe.Item4(new Exception("Failed to send message " + qe.Item1 + "; Task cancelled."));
                        else if (_client != null && _client.Connected)
                            qe.Item4(new Exception("Failed to send message " + qe.Item1 + "; Max appempts exceeded."));
                        else
                            qe.Item4(new Exception("Unable to connect to eflag"));
                    }
                }                
            }
        }

        /// <summary>
        /// Logs the attempt and reason, then closes the connection, so the next attempt reconnects
        /// through TryConnect.
        /// </summary>
        private void CleanupConnection(int attempt, string errorMessage)
        {
            _logger.WarnFormat("ShowProgram attempt {0} failed with code {1}]. Retrying.....", attempt, errorMessage);
            CleanupConnection();
        }
        #endregion

        #region Notifications
        /// <summary>
        /// Queues CLEAR, then an empty running-time message. When the display is disabled, ShowInfo
        /// returns at once without sending anything.
        /// </summary>
        private async Task ClearScreen()
        {
            await ClearNotification();
            await ShowInfo("", "");
        }

        /// <summary>
        /// Goes straight to the generic SendCommand, so the CmdResponse reply is not logged or
        /// checked here. Failures reach the caller as exceptions.
        /// </summary>
        private Task ClearNotification()
        {
            return SendCommand<CmdResponse>(new { command = "CLEAR" });
        }
        #endregion

        /// <summary>
        /// Delegates to Stop: the loop is cancelled, the timer dropped, the connection closed and
        /// "disabled" published.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
    }
}
