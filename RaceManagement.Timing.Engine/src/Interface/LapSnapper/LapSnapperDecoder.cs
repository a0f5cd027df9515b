/*
 * Connects to one timing device on TCP port 9001 and republishes its time events as PassingRecord
 * values through Rx subjects. It first tries DecoderId as an IP address, then scans the local
 * network and takes the first device whose reported DeviceId matches. After connecting it computes
 * an offset between the local UTC clock and the device clock, adds it to every passing timestamp,
 * and rechecks it every 60 seconds. A 15-second heartbeat gap counts as a disconnect, which tears
 * the connection down and schedules a retry 10 seconds later. Failed connects schedule retries
 * too, so attempts continue until Dispose sets _disposed.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine.Interface.LapSnapper.Messages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace RaceManagement.Timing.Engine.Interface.LapSnapper
{
    public class LapSnapperDecoder : IDecoderProxy
    {
        /// <summary>
        /// Unix epoch; CalculateDecoderTimeOffset counts local UTC milliseconds from it.
        /// </summary>
        private readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private readonly ILogger _decoderMessageLog;
        private readonly NetScan _netScan;
        private readonly object _connectionLock = new object();
        private readonly Subject<PassingRecord> _passingReceived = new Subject<PassingRecord>();
        private readonly Subject<AuxMessage> _auxMessageReceived = new Subject<AuxMessage>();
        private readonly Subject<TimingDeviceStatus> _statusChanged = new Subject<TimingDeviceStatus>();
        /// <summary>
        /// Starts as false, so a new subscriber to ConnectionStatus immediately receives the
        /// current connected state.
        /// </summary>
        private readonly BehaviorSubject<bool> _connectionStatusChanged = new BehaviorSubject<bool>(false);
        private readonly Subject<ConnectionError> _connectionError = new Subject<ConnectionError>();
        private readonly Subject<RawTimeStamp?> _startTriggerSubject = new Subject<RawTimeStamp?>();
        private LapSnapperConnection _connection;
        private IDisposable _connectionStateSubscription;
        private IDisposable _passingSubscription;
        private Timer _timeSyncTimer;
        /// <summary>
        /// Volatile because Dispose sets it while the reconnect loop reads it on a thread-pool
        /// thread after its delay.
        /// </summary>
        private volatile bool _disposed;

        public LapSnapperDecoder(Loop loop, ILogger logger, NetScan netScan, string connectionDetails)
        {
            // Every Log call writes to this named logger, not to the injected one.
            _decoderMessageLog = Log4NetLogger.LoggerFor("Decoder");
            DecoderLog = logger;
            _netScan = netScan;
            Loop = loop;
            // The connection details string is used as the decoder identity. TryConnect first
            // parses it as an IP address, and otherwise compares it with each scanned device's
            // reported DeviceId.
            DecoderId = connectionDetails;
        }

        protected ILogger DecoderLog { get; }

        public IObservable<PassingRecord> PassingReceived => _passingReceived;

        public IObservable<TimingDeviceStatus> StatusChanged => _statusChanged;

        /// <summary>
        /// Falls back to an empty DecoderVersion before any connection exists or after Disconnect
        /// has nulled it.
        /// </summary>
        public DecoderVersion Version => _connection?.ServerVersion ?? new DecoderVersion();

        /// <summary>
        /// Each subscriber gets one FirstContact per passing, projected from the same passing
        /// stream.
        /// </summary>
        public IObservable<FirstContact> FirstContactReceived => _passingReceived.Select(x => new FirstContact(x.Loop, x.TransponderNumber, x.Timestamp, x.Source, x.IsResend));

        public IObservable<AuxMessage> AuxMessageReceived => _auxMessageReceived;

        public Loop Loop { get; }

        public string DecoderId { get; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// With no connection the address is null, so this yields just ":9001".
        /// </summary>
        public string ConnectionDetails => $"{_connection?.Address}:9001";

        public IDictionary<string, string> DeviceInfo => new Dictionary<string, string>
        {
            { "Type", "Lap Snapper" },
            { "Connected", IsConnected ? "Yes" : "No" },
            { "IpAddress", $"{Address}:{9001}" }
        };

        public IObservable<bool> ConnectionStatus => _connectionStatusChanged;

        public bool CanResyncPassings => false;

        public IObservable<ConnectionError> ConnectionError => _connectionError;

        /// <summary>
        /// Set on connect and replaced by CheckTimeSync when it drifts; OnPassingReceived adds it
        /// to every device timestamp.
        /// </summary>
        public RawTimeStamp TimestampOffset { get; private set; }

        public string Address => _connection?.Address?.ToString() ?? "";

        public IObservable<RawTimeStamp?> StartTrigger => _startTriggerSubject;

        public void AcknowledgePassing()
        {
        }

        public async Task<bool> Connect()
        {
            // An existing connection, its subscriptions and its timer are left untouched.
            if (IsConnected)
            {
                return true;
            }

            try
            {
                // TryConnect yields (null, false, null) when neither the direct address nor any
                // scanned device connected.
                var (connectionThatConnected, connected, address) = await TryConnect();

                if (connected)
                {
                    lock (_connectionLock)
                    {
                        // Any previous connection is disposed before the new one is swapped in
                        // under the lock.
                        _connection?.Dispose();
                        Log($"Connected to {address}, deviceID: {DecoderId}");
                        _connection = connectionThatConnected;

                        Log("Initializing heartbeat subscription");
                        // Timeout raises an error if no heartbeat arrives for 15 seconds, and that
                        // error runs OnDisconnected. Heartbeat values themselves are ignored.
                        _connectionStateSubscription = _connection.Heartbeat.Timeout(15.Seconds()).Subscribe(
                           x => { },
                           e =>
                           {
                               Log("Heartbeat timeout - assuming disconnect");
                               OnDisconnected();
                           }, () => { });

                        Log("Initializing passing subscription");
                        _passingSubscription?.Dispose();
                        _passingSubscription = (_connection.PassingReceived.Subscribe(te => this.OnPassingReceived(te)));

                        Log("Initializing sync timer");
                        _timeSyncTimer?.Dispose();
                        // The first sync check runs 60 seconds after connecting and then every 60
                        // seconds; CheckTimeSync catches its own exceptions.
                        _timeSyncTimer = new Timer(async _ =>
                        {
                            await CheckTimeSync();
                        }, null, 60.Seconds(), 60.Seconds());
                    }

                    // This runs after _connection is assigned because GetTime asks the connection
                    // for the device clock.
                    var (time, latency) = await GetTime();
                    // Example: local UTC 1,000,500 ms and device time 1,000,000 give an offset of
                    // 500, so a device timestamp of 1,000,200 is published as 1,000,700.
                    TimestampOffset = CalculateDecoderTimeOffset(time);

                    Log($"Using software time sync - offset: {TimestampOffset}, latency {latency}");
                    // Connected state is published only after the offset is set, so the first
                    // passings already use it.
                    OnConnected();
                    return await Task.Run(() => connected);
                }
            }
            catch (Exception ex)
            {
                Log($"Error connecting to decoder, {ex}");
            }

            // Reached both when no device connected and when an exception escaped. The error is
            // reported and a retry is started without being awaited before false is returned.
            Log("Connection failed - No decoders found");
            _connectionError.OnNext(new ConnectionError(Loop, "No decoders found"));
            TryToReconnect().NotAwaited(_decoderMessageLog);

            return false;
        }

        private async Task<(LapSnapperConnection, bool, IPAddress)> TryConnect()
        {
            // Direct-address path. If it fails, the code falls through to the network scan.
            if (IPAddress.TryParse(DecoderId, out var desiredAddress))
            {
                _decoderMessageLog.Info($"Attempting to connect to decoder on {desiredAddress}");

                var client = new LapSnapperConnection(desiredAddress, Log);
                var connected = await client.Connect();

                if (connected)
                {
                    return (client, connected, desiredAddress);
                }
                else
                {
                    Log($"Failed to connect to {desiredAddress}");
                    client.Dispose();
                }
            }

            var found = await _netScan.Scan(9001);

            if (found.Count == 0)
            {
                _decoderMessageLog.Info("No devices found listening on port 9001");
            }
            else
            {
                _decoderMessageLog.Info($"Found devices [{string.Join(",", found)}] listening on port 9001");
            }

            foreach (var address in found)
            {
                try
                {
                    Log($"Attempting to connect to {address}");

                    var client = new LapSnapperConnection(address, Log);
                    var connected = await client.Connect();

                    if (connected)
                    {
                        // On the scan path a device must report exactly DecoderId; the first
                        // matching address wins.
                        if (client.ServerVersion.DeviceId != DecoderId)
                        {
                            Log($"Decoder device id {client.ServerVersion.DeviceId} does not match required id {this.DecoderId}");
                            client.Dispose();
                        }
                        else
                        {
                            return (client, connected, address);
                        }
                    }
                    else
                    {
                        Log($"Failed to connect to {address}");
                        client.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one address is reported on ConnectionError, and the loop moves
                    // on to the next address.
                    Log($"Connection failed - {ex.Message}");
                    _connectionError.OnNext(new ConnectionError(Loop, ex.Message));
                }
            }

            return (null, false, null);
        }

        private void OnPassingReceived(TimeEvent te)
        {
            // Local wall-clock receipt time, kept separate from the device's own timestamp.
            var localReceiveTime = DateTime.Now;
            var passingNumber = te.AbsoluteTime.TimeStampID;
            var transponder = te.TransponderID;
            var utcTimeStamp = new RawTimeStamp(te.AbsoluteTime.AbsoluteTime);
            // Shifts the device time onto the local UTC-aligned scale using the current offset.
            var localTimeStamp = utcTimeStamp + TimestampOffset;

            this._passingReceived.OnNext(new PassingRecord(
                loop: this.Loop,
                passingNumber: passingNumber,
                transponderNumber: transponder,
                timestamp: localTimeStamp,
                time: localReceiveTime,
                hits: 0,
                signal: 0.0,
                lowBattery: false,
                utc: false,
                gps: false,
                rawTimestamp: utcTimeStamp.DoubleValue,
                isResend: false,
                source: PassingSource.ScreenCapture,
                noise: 0.0));
        }

        protected void OnConnected()
        {
            // The guard keeps repeated calls from republishing status and connection state.
            if (IsConnected) { return; }

            IsConnected = true;
            UpdateStatus();
            _connectionStatusChanged.OnNext(true);
        }

        protected void OnDisconnected()
        {
            // The guard means only the first timeout per connection schedules a reconnect.
            if (!IsConnected) { return; }

            Log("Disconnected");

            // Disconnect clears IsConnected and publishes false before the fixed status is sent.
            Disconnect();
            UpdateStatus();
            TryToReconnect().NotAwaited(_decoderMessageLog);
        }

        private void UpdateStatus()
        {
            // The status is constant (good quality, running, no GPS or sensor readings) and
            // carries no connection state.
            _statusChanged.OnNext(new TimingDeviceStatus(noise: 0.0, quality: LoopQuality.Good, gpsLocked: false, gpsSynced: false, satsInUse: null,
                temp: null, voltage: null, trackTemp: null, running: true, requiresStopStart: false,
                hasLoopWarning: false, loopWarning: ""));
        }

        /// <summary>
        /// Waits 10 seconds before retrying. Connect schedules another retry itself on failure, so
        /// this repeats until a connect succeeds or the decoder is disposed.
        /// </summary>
        protected async Task TryToReconnect()
        {
            await Task.Delay(TimeSpan.FromSeconds(10));

            if (_disposed)
            {
                return;
            }

            try
            {
                // Connect handles its own failures; this catch keeps the unawaited reconnect task
                // from faulting.
                await Connect();
            }
            catch (Exception)
            {
            }
        }

        protected void Log(string message)
        {
            // The offset is appended only when it is positive; zero and negative offsets are left
            // out.
            var offset = TimestampOffset > RawTimeStamp.Zero ? $" [offset: {TimestampOffset}]" : "";
            var finalMessage = $"{Loop}({Address}) {message.StripNewLine()}{offset}";

            _decoderMessageLog.Debug(finalMessage);
        }

        protected async Task<(RawTimeStamp time, TimeSpan latency)> GetTime()
        {
            // Latency is the full round trip of the device time request. It is only logged and
            // does not adjust the offset.
            var sw = Stopwatch.StartNew();
            var timeStamp = await GetCurrentTimestamp();
            sw.Stop();

            return (timeStamp, sw.Elapsed);
        }

        private RawTimeStamp CalculateDecoderTimeOffset(RawTimeStamp decoderTime)
        {
            // Local UTC milliseconds since 1970, in the same scale as the device time it is
            // compared with.
            var estimatedUtc = (long)DateTime.UtcNow.Subtract(_epoch).TotalMilliseconds;

            return new RawTimeStamp(estimatedUtc) - decoderTime;
        }

        private async Task CheckTimeSync()
        {
            try
            {
                var (time, latency) = await GetTime();
                var newOffset = CalculateDecoderTimeOffset(time);
                // A positive difference means the local clock has moved further ahead of the
                // device clock since the last offset.
                var offsetDif = newOffset.LongValue - TimestampOffset.LongValue;

                // Example: with a current offset of 500, a new offset of 1,700 (difference 1,200)
                // replaces it, while 1,400 (difference 900) keeps the old one.
                if (Math.Abs(offsetDif) > 1000)
                {
                    TimestampOffset = newOffset;
                    Log($"Using software time sync - offset updated due to diff {offsetDif}: {TimestampOffset}, latency {latency}");
                }
                else
                {
                    Log($"Using existing software time sync - current: {TimestampOffset}, new: {newOffset}, diff: {offsetDif}, latency {latency}");
                }
            }
            catch (TimeoutException)
            {
                Log("Timed out checking time sync");
            }
            catch (Exception ex)
            {
                Log($"Error checking time sync, {ex}");
            }
        }

        public void Disconnect()
        {
            // Stops the heartbeat watch and the resync timer, then disposes and forgets the
            // connection.
            _connectionStateSubscription?.Dispose();
            _timeSyncTimer?.Dispose();

            _connection?.Dispose();
            _connection = null;
            IsConnected = false;

            // False is published even when already disconnected.
            _connectionStatusChanged.OnNext(false);
        }

        public void Dispose()
        {
            // Set before Disconnect, so a pending TryToReconnect that wakes afterwards returns
            // without connecting.
            _disposed = true;
            Disconnect();
        }

        public async Task<RawTimeStamp> GetCurrentTimestamp()
        {
            // Without a connection this returns RawTimeStamp.Zero rather than throwing.
            if (_connection is object)
            {
                return await _connection.GetTime();
            }

            return RawTimeStamp.Zero;
        }

        public Task GetMissedPassings(int txNumber, RawTimeStamp fromTimestamp, int fromPassingNumber, RawTimeStamp? toTimestamp, int? toPassingNumber)
        {
            // Completes at once and fetches nothing; CanResyncPassings reports false to match.
            return Task.FromResult(false);
        }

        public void RestartDevice()
        {
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }
    }
}
