/*
 * Adapts one loop of a shared Chronelec decoder connection to IDecoderProxy. The constructor
 * registers the proxy's channel and maps that channel's raw passings into PassingRecords for the
 * loop. First contacts come from those passings, and aux messages come from the connection's aux
 * stream for the loop. Connection state arrives through a subscription kept until Dispose. Start,
 * Stop and RestartDevice pass through to the connection and record whether the decoder runs, which
 * the status stream reports. Connect and Disconnect act on the connection itself, so they affect
 * every loop sharing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ObriNo.Core.Model;
using ObriNo.Core.Infrastructure.Logging;
using AuxInputFlag = ObriNo.Core.Enums.AuxInputFlag;
using PassingSource = ObriNo.Core.Enums.PassingSource;
using Loop = RaceManagement.Core.Model.Loop;

namespace RaceManagement.Timing.Engine.Interface.Chronelec
{
    /// <summary>
    /// One loop on a Chronelec decoder connection. The connection details name the decoder
    /// channel of the loop (STA or BOX); passings of that channel become the loop's passings.
    /// </summary>
    public class ChronelecDecoderProxy : IDecoderProxy
    {
        private readonly ChronelecDecoderConnectionBase _connection;
        private readonly ILogger _logger;
        private readonly string _channel;
        private readonly IObservable<PassingRecord> _passingReceived;
        private readonly Subject<ConnectionError> _connectionError = new Subject<ConnectionError>();
        private readonly Subject<RawTimeStamp?> _startTrigger = new Subject<RawTimeStamp?>();
        private readonly IDisposable _connectionSubscription;
        /// <summary>
        /// Written by Start, Stop and RestartDevice, and read again each time a decoder status
        /// arrives.
        /// </summary>
        private bool _running;

        public ChronelecDecoderProxy(ChronelecDecoderConnectionBase connection, ILogger logger, Loop loop, string connectionDetails)
        {
            _connection = connection;
            _logger = logger;
            Loop = loop;
            _channel = connectionDetails;
            // The channel is registered now, so its passings are handed on from the first message
            // rather than acknowledged as belonging to no loop.
            _passingReceived = _connection.RegisterChannelHandler(new[] { _channel })
                .Select(p => new PassingRecord(Loop, 0, p.TransponderNumber, p.Timestamp, p.Time, p.Hits, p.Signal,
                    p.LowBattery, false, false, p.RawTimestamp, p.IsResend, PassingSource.RawPassing, 0));
            // IsConnected stays false until the first state notification, then follows every
            // notification, repeats included.
            _connectionSubscription = _connection.ConnectionStateChanged.Subscribe(x => IsConnected = x);
            Version = new DecoderVersion { DecoderType = "Chronelec", Version = _connection.ConnectionType };
        }

        public Loop Loop { get; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// One "Key: Value" line per DeviceInfo entry, such as "Channel: STA". It is rebuilt on
        /// every read, so the Connected line shows the current IsConnected.
        /// </summary>
        public string ConnectionDetails => string.Join(Environment.NewLine, DeviceInfo.Select(x => $"{x.Key}: {x.Value}"));

        public IDictionary<string, string> DeviceInfo => new Dictionary<string, string>
        {
            { "Type", "Chronelec" },
            { "Connection", _connection.ConnectionType },
            { "Address", _connection.DecoderAddress },
            { "Channel", _channel },
            { "Connected", IsConnected ? "Yes" : "No" },
        };

        /// <summary>
        /// Unlike the constructor's subscription, repeated states are dropped here for each
        /// subscriber.
        /// </summary>
        public IObservable<bool> ConnectionStatus => _connection.ConnectionStateChanged.DistinctUntilChanged();

        public bool CanResyncPassings => false;

        public IObservable<ConnectionError> ConnectionError => _connectionError;

        public IObservable<RawTimeStamp?> StartTrigger => _startTrigger;

        public IObservable<PassingRecord> PassingReceived => _passingReceived;

        /// <summary>
        /// The content of the connection's status is ignored; each notification only reports the
        /// current _running flag.
        /// </summary>
        public IObservable<TimingDeviceStatus> StatusChanged => _connection.DecoderStatusChanged
            .Select(s => new TimingDeviceStatus(null, LoopQuality.None, false, false, null, null, null, null, _running, true, false, ""));

        public DecoderVersion Version { get; }

        /// <summary>
        /// Resent passings are filtered out so they are not reported as first contacts. Each
        /// subscriber subscribes to PassingReceived separately.
        /// </summary>
        public IObservable<FirstContact> FirstContactReceived => PassingReceived
            .Where(x => !x.IsResend)
            .Select(x => new FirstContact(x.Loop, x.TransponderNumber, x.Timestamp, x.Source, x.IsResend));

        /// <summary>
        /// Each aux event for this loop becomes an AuxMessage using the second item's timestamps
        /// and resend flag.
        /// </summary>
        public IObservable<AuxMessage> AuxMessageReceived => _connection.SubscribeToAuxEvents(Loop)
            .Select(x => new AuxMessage(Loop, 0, x.Item1, x.Item2.Timestamp, x.Item2.Time, false, false,
                x.Item2.RawTimestamp, x.Item2.IsResend, default(AuxInputFlag), 0));

        public Task<bool> Connect()
        {
            return _connection.Connect();
        }

        public void Disconnect()
        {
            _connection.ForceClose();
        }

        /// <summary>
        /// The decoder's clock as its status reports it, with any software time offset applied.
        /// </summary>
        public async Task<RawTimeStamp> GetCurrentTimestamp()
        {
            // Only Timestamp is returned, and the raw DecoderTime in the same status is discarded.
            var status = await _connection.GetStatus(_channel);
            return status.Timestamp;
        }

        /// <summary>
        /// Chronelec decoders cannot resend passings, so there is nothing to ask for.
        /// </summary>
        public Task GetMissedPassings(int txNumber, RawTimeStamp fromTimestamp, int fromPassingNumber, RawTimeStamp? toTimestamp, int? toPassingNumber)
        {
            return Task.CompletedTask;
        }

        public void AcknowledgePassing()
        {
            // DisableAck belongs to the connection, so when it is set, no proxy on that connection
            // acknowledges passings.
            if (!_connection.DisableAck)
            {
                _connection.AcknowledgePassing();
            }
        }

        public void Start()
        {
            _connection.StartDecoder();
            // The flag is set only after StartDecoder returns, so it stays unchanged if that call
            // throws.
            _running = true;
        }

        public void Stop()
        {
            _connection.StopDecoder();
            _running = false;
        }

        public void RestartDevice()
        {
            _logger.Info($"Restarting Chronelec decoder for loop {Loop}");
            _connection.RestartDecoder();
            // Marks the decoder as running even if it had been stopped before the restart.
            _running = true;
        }

        /// <summary>
        /// The connection is shared by every loop on the decoder, so it stays open.
        /// </summary>
        public void Dispose()
        {
            // Only the connection-state subscription is released. Subscriptions that consumers
            // made to the passing streams remain theirs to dispose.
            _connectionSubscription.Dispose();
        }
    }
}
