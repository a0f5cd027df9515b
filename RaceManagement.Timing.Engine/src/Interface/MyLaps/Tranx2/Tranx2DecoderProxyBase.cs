/*
 * Implements IDecoderProxy for a MyLaps TranX decoder and leaves the transport to subclasses
 * through Open, Close and Write. Connect opens the link and records the result through
 * SetConnected, which raises ConnectionStatus only on a real change. It then sends the protocol
 * switch and version requests. Send writes only while connected, so commands issued before Connect
 * or after a drop are lost rather than queued. Subclasses pass received bytes to OnReceived, which
 * keeps partial lines in _line between calls, so a reply split across reads is still logged as one
 * line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;

namespace RaceManagement.Timing.Engine.Interface.MyLaps.Tranx2
{
    /// <summary>
    /// A TranX decoder on its text protocol: requests are framed by Command, replies are
    /// tab-separated lines ended by CR LF. Replies are logged; the project holds no layout for
    /// passing records on this protocol, so no passings are decoded from them.
    /// </summary>
    public abstract class Tranx2DecoderProxyBase : IDecoderProxy
    {
        /// <summary>
        /// A BehaviorSubject, so each new subscriber at once receives the latest state, which is
        /// false until a Connect succeeds.
        /// </summary>
        private readonly BehaviorSubject<bool> _connectionStatus = new BehaviorSubject<bool>(false);
        private readonly Subject<PassingRecord> _passingReceived = new Subject<PassingRecord>();
        private readonly Subject<TimingDeviceStatus> _statusChanged = new Subject<TimingDeviceStatus>();
        private readonly Subject<AuxMessage> _auxMessageReceived = new Subject<AuxMessage>();
        private readonly Subject<ConnectionError> _connectionError = new Subject<ConnectionError>();
        private readonly Subject<RawTimeStamp?> _startTrigger = new Subject<RawTimeStamp?>();
        /// <summary>
        /// Characters of the reply line still being received; OnReceived is its only user, and the
        /// subclasses call it from their background read loops.
        /// </summary>
        private readonly StringBuilder _line = new StringBuilder();

        protected Tranx2DecoderProxyBase(ILogger logger)
        {
            Logger = logger;
        }

        protected ILogger Logger { get; }

        public Loop Loop { get; set; }

        public bool IsConnected { get; private set; }

        protected abstract string Address { get; }

        /// <summary>
        /// One line per DeviceInfo entry, e.g. "Type: MyLaps TranX", "Address: COM3", "Connected:
        /// No" for a serial decoder that is not connected.
        /// </summary>
        public string ConnectionDetails => string.Join(Environment.NewLine, DeviceInfo.Select(x => $"{x.Key}: {x.Value}"));

        public IDictionary<string, string> DeviceInfo => new Dictionary<string, string>
        {
            { "Type", "MyLaps TranX" },
            { "Address", Address },
            { "Connected", IsConnected ? "Yes" : "No" },
        };

        public IObservable<bool> ConnectionStatus => _connectionStatus;

        public bool CanResyncPassings => false;

        public IObservable<ConnectionError> ConnectionError => _connectionError;

        public IObservable<RawTimeStamp?> StartTrigger => _startTrigger;

        public IObservable<PassingRecord> PassingReceived => _passingReceived;

        public IObservable<TimingDeviceStatus> StatusChanged => _statusChanged;

        public DecoderVersion Version => new DecoderVersion { DecoderType = "TranX" };

        /// <summary>
        /// Built anew on each read from PassingReceived with resends dropped, so it emits only what
        /// the passing subject emits.
        /// </summary>
        public IObservable<FirstContact> FirstContactReceived => PassingReceived
            .Where(x => !x.IsResend)
            .Select(x => new FirstContact(x.Loop, x.TransponderNumber, x.Timestamp, x.Source, x.IsResend));

        public IObservable<AuxMessage> AuxMessageReceived => _auxMessageReceived;

        protected abstract bool Open();

        protected abstract void Close();

        protected abstract void Write(byte[] data);

        /// <summary>
        /// Opens the link and asks the decoder for the protocol and its version.
        /// </summary>
        public Task<bool> Connect()
        {
            try
            {
                // Marks the link up before sending: Send checks IsConnected, so sending first
                // would drop both requests.
                SetConnected(Open());
                if (IsConnected)
                {
                    Send(Command.SwitchProtocol);
                    Send(Command.AskVersion);
                }
            }
            catch (Exception e)
            {
                // Failures from Open or Write land here; they are logged, reported on
                // ConnectionError and the state is forced back to false, so the task returns false
                // instead of faulting.
                Logger.Warn($"Unable to connect to TranX decoder {Address}", e);
                _connectionError.OnNext(new ConnectionError(Loop, e.Message));
                SetConnected(false);
            }

            return Task.FromResult(IsConnected);
        }

        public void Disconnect()
        {
            Close();
            SetConnected(false);
        }

        /// <summary>
        /// The reply to the time request is not decoded, so no decoder time is known.
        /// </summary>
        public Task<RawTimeStamp> GetCurrentTimestamp()
        {
            Send(Command.TimeGet);
            return Task.FromResult(RawTimeStamp.Zero);
        }

        public Task GetMissedPassings(int txNumber, RawTimeStamp fromTimestamp, int fromPassingNumber, RawTimeStamp? toTimestamp, int? toPassingNumber)
        {
            return Task.CompletedTask;
        }

        public void AcknowledgePassing()
        {
        }

        public void Start()
        {
        }

        public void Stop()
        {
        }

        public void RestartDevice()
        {
            Send(Command.Reset);
        }

        protected void Send(Command command)
        {
            if (IsConnected)
            {
                Write(command.GetBytes());
            }
        }

        protected void SetConnected(bool connected)
        {
            // Only a change is published: the serial read loop calls this after every read, and
            // without the check each read would repeat true on ConnectionStatus.
            if (IsConnected != connected)
            {
                IsConnected = connected;
                _connectionStatus.OnNext(connected);
            }
        }

        /// <summary>
        /// Collects received bytes into CR LF ended lines and logs each reply's fields.
        /// </summary>
        protected void OnReceived(byte[] data, int count)
        {
            foreach (var c in Encoding.ASCII.GetString(data, 0, count))
            {
                if (c == '\n')
                {
                    var fields = _line.ToString().Trim('\r', '\u0001').Split('\t');
                    Logger.Debug($"TranX {Address} << [{string.Join("|", fields)}]");
                    _line.Clear();
                }
                else
                {
                    _line.Append(c);
                }
            }
        }

        public virtual void Dispose()
        {
            Disconnect();
        }
    }
}
