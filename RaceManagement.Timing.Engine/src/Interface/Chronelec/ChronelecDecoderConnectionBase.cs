/*
 * Turns a byte stream from a Chronelec decoder into parsed passings, auxiliary trigger events and
 * status reports, and sends the decoder's escape-prefixed commands. Subclasses supply the
 * transport through InternalConnect, Read, Write and ForceClose. Connect starts a status poll and,
 * on a new connection, a background BeginListen loop that frames CR/LF-terminated messages and
 * hands them to OnMessageReceived. That dispatcher routes each message by its leading characters
 * to ParsePassing, ParseStatus or the start and stop handlers, which publish through Rx subjects
 * to channel handlers, aux subscribers and status waiters. In software sync mode, a shared
 * timestamp offset is added to every passing timestamp; it is set from the first status or a start
 * message and cleared on stop.
 */
using log4net;
using NHibernate.Bytecode;
using RaceManagement.Core.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;

namespace RaceManagement.Timing.Engine.Interface.Chronelec
{

    /// <summary>
    /// Immutable record of one decoded passing. Timestamp already includes the software sync
    /// offset, Time is the local clock reading when the line was parsed, and RawTimestamp is the
    /// message's time of day in seconds, for example 3723.045 for 01:02:03.045.
    /// </summary>
    public struct ChronelecPassing
    {
        public ChronelecPassing
            (
                string loop,
                int transponderNumber,
                RawTimeStamp timestamp,
                DateTime time,
                short hits,
                double signal,
                bool lowBattery,
                double rawTimestamp,
                bool isResend)
        {
            Loop = loop;
            TransponderNumber = transponderNumber;
            Timestamp = timestamp;
            Time = time;
            Hits = hits;
            Signal = signal;
            LowBattery = lowBattery;
            RawTimestamp = rawTimestamp;
            // True when this passing repeats the channel, transponder and adjusted timestamp of
            // the last passing that was not a resend.
            IsResend = isResend;
        }

        public string Loop { get; }

        public int TransponderNumber { get; }

        public RawTimeStamp Timestamp { get; }

        public DateTime Time { get; }

        public short Hits { get; }

        public double Signal { get; }

        public bool LowBattery { get; }

        public double RawTimestamp { get; }

        public bool IsResend { get; }
    }

    /// <summary>
    /// Aux trigger record built by ProcessAuxEvent; there, RawTimestamp is filled from the
    /// offset-adjusted timestamp's double value, not from the message's raw time of day.
    /// </summary>
    public struct ChronelecAuxInput
    {
        public ChronelecAuxInput
            (
                AuxChannel channel,
                RawTimeStamp timestamp,
                DateTime time,
                double rawTimestamp,
                bool isResend)
        {
            Channel = channel;
            Timestamp = timestamp;
            Time = time;
            RawTimestamp = rawTimestamp;
            IsResend = isResend;
        }

        public AuxChannel Channel { get; }

        public RawTimeStamp Timestamp { get; }

        public DateTime Time { get; }

        public double RawTimestamp { get; }

        public bool IsResend { get; }
    }

    /// <summary>
    /// Its state is shared between the reader task, the 10 s status poll, the watchdog timer and
    /// callers, so subjects are raised from whichever thread parsed the message.
    /// </summary>
    public abstract class ChronelecDecoderConnectionBase : IDisposable
    {
        private const char CR = '\r';
        private const char LF = '\n';

        /// <summary>
        /// Used only by software sync, to express the current UTC time as whole seconds since the
        /// epoch.
        /// </summary>
        private static readonly DateTime EpochUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Each aux subscription is keyed by its own Guid so that disposing it removes only that
        /// entry; the stored Loop decides which role an event plays for that subscriber.
        /// </summary>
        private readonly Dictionary<Guid, Tuple<Loop, IObserver<Tuple<AuxChannel, ChronelecAuxInput>>>> _auxEventObservers = new Dictionary<Guid, Tuple<Loop, IObserver<Tuple<AuxChannel, ChronelecAuxInput>>>>();

        /// <summary>
        /// Every passing on a registered channel is pushed here; RegisterChannelHandler hands out
        /// filtered views of it.
        /// </summary>
        private readonly Subject<ChronelecPassing> _passingReceived = new Subject<ChronelecPassing>();

        /// <summary>
        /// Emits true on every received message, and false when the 15 s watchdog fires or the
        /// listen loop ends.
        /// </summary>
        private readonly Subject<bool> _connectionStateChanged = new Subject<bool>();

        /// <summary>
        /// Every parsed status message goes here; both GetStatus overloads wait on its next value.
        /// </summary>
        private readonly Subject<ChronelecDecoderStatus> _decoderStatusChanged = new Subject<ChronelecDecoderStatus>();

        /// <summary>
        /// Union of channels claimed by all handlers; entries are never removed, and passings on
        /// channels outside this set are acknowledged and dropped.
        /// </summary>
        private readonly ISet<String> _registeredChannels = new HashSet<String>();

        private readonly Subject<Unit> _decoderStarted = new Subject<Unit>();

        /// <summary>
        /// Raised by ParseStopMessage; RestartDecoder waits on it before sending START.
        /// </summary>
        private readonly Subject<Unit> _decoderStopped = new Subject<Unit>();

        private DateTime _timeOfLastMessage;

        private readonly ObriNo.Core.Infrastructure.Logging.ILogger _logger;

        private readonly TimeSyncMode _timeSyncMode;

        /// <summary>
        /// One-shot watchdog: each message re-arms it for 15 s, and if it ever expires,
        /// CheckConnected reports a disconnect.
        /// </summary>
        private readonly Timer _connectionTimeoutTimer;

        private readonly ILog _decoderMessageLog;

        /// <summary>
        /// Identity of the last passing that was not a resend, compared field by field in
        /// ParsePassing.
        /// </summary>
        private struct PassingInfo
        {
            private readonly string _channel;

            private readonly uint _tx;

            private readonly RawTimeStamp _timeStamp;

            public PassingInfo(string channel, uint tx, RawTimeStamp timeStamp)
            {
                _channel = channel;
                _tx = tx;
                _timeStamp = timeStamp;
            }

            public string Channel => _channel;

            public uint Transponder => _tx;

            public RawTimeStamp Timestamp => _timeStamp;
        }

        /// <summary>
        /// The default value has a null Channel, so the first passing can never match it and is
        /// never a resend.
        /// </summary>
        private PassingInfo _previousPassing;

        /// <summary>
        /// Added to every passing timestamp. Zero means no software sync has happened yet, which
        /// ParseStatus tests before syncing.
        /// </summary>
        private RawTimeStamp _timestampOffset;

        /// <summary>
        /// Subscription for the 10 s status poll; null means the poll is not running, which lets
        /// StartStatusTimer start it only once.
        /// </summary>
        private IDisposable _statusTimer;

        protected ChronelecDecoderConnectionBase(ObriNo.Core.Infrastructure.Logging.ILogger logger, TimeSyncMode timeSyncMode, bool disableAck)
        {
            _logger = logger;
            _timeSyncMode = timeSyncMode;
            _timestampOffset = RawTimeStamp.Zero;
            DisableAck = disableAck;
            _decoderMessageLog = LogManager.GetLogger("Decoder");
            // Created disabled (due time and period both -1); it first runs only after
            // OnMessageReceived arms it.
            _connectionTimeoutTimer = new Timer(this.CheckConnected, null, -1, -1);
        }

        public abstract string ConnectionType { get; }

        public abstract string DecoderAddress { get; }

        public bool DisableAck { get; }

        protected ObriNo.Core.Infrastructure.Logging.ILogger Logger => _logger;

        /// <summary>
        /// Reports a disconnect without touching the transport. It runs from the watchdog after 15
        /// s with no message, and from BeginListen after the read loop stops.
        /// </summary>
        private void CheckConnected(object state)
        {
            _connectionStateChanged.OnNext(false);
        }

        protected ILog DecoderLog => _decoderMessageLog;

        protected abstract bool InternalConnect();

        protected abstract void Write(byte[] data);

        /// <summary>
        /// The tuple holds the number of new bytes, the bytes themselves, and a flag that ends
        /// BeginListen's read loop when true.
        /// </summary>
        protected abstract Tuple<int, byte[], bool> Read();

        public abstract void ForceClose();
        
        public IObservable<bool> ConnectionStateChanged
        {
            get { return _connectionStateChanged; }
        }

        public IObservable<ChronelecDecoderStatus> DecoderStatusChanged
        {
            get { return _decoderStatusChanged; }
        }

        /// <summary>
        /// Adds the channels to the shared set, then filters the common stream by them, so a
        /// channel registered by two handlers delivers each passing to both.
        /// </summary>
        public IObservable<ChronelecPassing> RegisterChannelHandler(string[] channels)
        {
            foreach (var c in channels)
            {
                _registeredChannels.Add(c);
            }
            
            // The filter keeps the caller's array, so later changes to that array change what this
            // subscription receives.
            return _passingReceived.Where(x => channels.Any(c => c == x.Loop));
        }

        public IObservable<Tuple<AuxChannel, ChronelecAuxInput>> SubscribeToAuxEvents(Loop loop)
        {
            // Registration happens at subscribe time, not when this method is called, so each
            // subscriber gets its own key and removal.
            return Observable.Create<Tuple<AuxChannel, ChronelecAuxInput>>(o =>
            {
                var key = Guid.NewGuid();
                _auxEventObservers[key] = Tuple.Create(loop, o);

                return Disposable.Create(() => _auxEventObservers.Remove(key));
            });
        }

        public string Port { get; set; }

        /// <summary>
        /// Returns false only when InternalConnect throws, or when the first status request throws
        /// something other than a timeout. The reader is started only when InternalConnect reports
        /// a new connection, so an existing link does not get a second reader.
        /// </summary>
        public async Task<bool> Connect()
        {
            try
            {
                var newConnection = InternalConnect();

                await StartStatusTimer();

                if (newConnection)
                {
                    // Fire-and-forget: BeginListen blocks on Read and runs until the transport is
                    // disposed.
                    Task.Run(() =>
                    {
                        try
                        {
                            BeginListen();
                        }
                        catch (Exception ex)
                        {
                            
                        }
                    });
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The first call starts a 10 s poll and requests status once at once; later calls return
        /// without doing anything.
        /// </summary>
        private async Task StartStatusTimer()
        {
            if (_statusTimer != null)
            {
                return;
            }

            // For each poll tick, timeouts are ignored and other errors are logged, so one failed
            // poll does not stop the interval.
            _statusTimer = Observable.Interval(TimeSpan.FromSeconds(10))
                .Subscribe(async x =>
                {
                    try
                    {
                        await GetStatus();
                    }
                    catch (TimeoutException)
                    {
                    }
                    catch (Exception ex)
                    {
                        DecoderLog.Warn("Error polling decoder status", ex);
                    }
                });

            try
            {
                await GetStatus();
            }
            catch (TimeoutException ex)
            {
            }
        }

        public void StartDecoder()
        {
            Write(new byte[] {27, 7});
            Log(">> START [0x1B 0x07]");
        }

        public void StopDecoder()
        {
            Write(new byte[] { 27, 19, (byte)'\\' });
            Log(">> STOP [0x1B 0x13 0x5C]");
        }

        /// <summary>
        /// Subscribes to the next stop notification before sending STOP so that a fast reply is not
        /// missed. START follows only if a STOP_ message is parsed within 30 s; otherwise only the
        /// timeout is logged.
        /// </summary>
        public void RestartDecoder()
        {
            _decoderStopped.Take(1)
                .Timeout(TimeSpan.FromSeconds(30))
                .Subscribe(x => { this.StartDecoder(); }, e => { DecoderLog.Info("Restart timed out"); });

            StopDecoder();
        }

        /// <summary>
        /// Hardware mode writes the current UTC hour, minute and second as single bytes, setting
        /// the decoder's clock to the UTC time of day. Software mode leaves the decoder alone and
        /// stores an offset: whole epoch seconds of now, scaled by 1000, minus the decoder time.
        /// Any other mode does nothing.
        /// </summary>
        public void SyncTime(RawTimeStamp decoderTime)
        {
            switch (_timeSyncMode)
            {
                case TimeSyncMode.Hardware:
                    var utc = DateTime.UtcNow.TimeOfDay;
                    var data = new byte[] { 27, 72, (byte)utc.Hours, (byte)utc.Minutes, (byte)utc.Seconds, (byte)'t' };
                    Write(data);
                    Log($">> SETTIME ({utc.Hours}:{utc.Minutes}:{utc.Seconds}) [{string.Join(" ", data.Select(x => x.ToString("X2")))}]");
                    break;
                case TimeSyncMode.Software:
                    var n = DateTime.UtcNow;
                    _timestampOffset = new RawTimeStamp((long)(n - EpochUtc).TotalSeconds) * 1000.0 - decoderTime;
                    Log($"** Applying timestamp offset: {_timestampOffset} [{n.ToString("yyyy-MM-dd HH:mm:ss.fffff")}], decoder time: {decoderTime}");
                    break;
            }
        }

        /// <summary>
        /// Only software mode resets the offset; because ParseStatus syncs whenever the offset is
        /// Zero, the next status message syncs again.
        /// </summary>
        private void ClearTimeSync()
        {
            if (_timeSyncMode == TimeSyncMode.Software)
            {
                _timestampOffset = RawTimeStamp.Zero;
            }
        }

        /// <summary>
        /// Subscribes before writing the request so that a quick reply is caught. Any status
        /// message completes the task, even one requested elsewhere; if none arrives within 15 s,
        /// the task faults with TimeoutException.
        /// </summary>
        private Task<ChronelecDecoderStatus> GetStatus()
        {
            var tcs = new TaskCompletionSource<ChronelecDecoderStatus>();

            _decoderStatusChanged.Take(1)
                .Timeout(TimeSpan.FromSeconds(15))
                .Subscribe(x =>
                {
                    tcs.SetResult(x);
                }, ex =>
                {
                    tcs.SetException(new TimeoutException("Timed out waiting for status from decoder", ex));
                });

            Write(new byte[] {27, 5});

            return tcs.Task;
        }

        /// <summary>
        /// Does the same wait as the private overload, but accepts only "STA" or "BOX", which both
        /// send the same request byte, and it logs the packet. Any other name throws
        /// ArgumentException.
        /// </summary>
        public Task<ChronelecDecoderStatus> GetStatus(string channel)
        {
            var tcs = new TaskCompletionSource<ChronelecDecoderStatus>();

            _decoderStatusChanged.Take(1)
                .Timeout(TimeSpan.FromSeconds(15))
                .Subscribe(x =>
                {
                    tcs.SetResult(x);
                }, ex =>
                {
                    tcs.SetException(new TimeoutException("Timed out waiting for status from decoder", ex));
                });

            var data = new byte[] { };
            if (channel == "STA" || channel == "BOX")
            {
                data = new byte[] { 0x05 };
            }
            else
            {
                throw new ArgumentException("Unknown decoder " + channel);
            }

            var packet = new byte[] { 0x1b }.Concat(data).ToArray();

            Log($">> GET_STS [{string.Join(" ", packet.Select(x => x.ToString("X")))}]");

            Write(packet);

            return tcs.Task;
        }

        /// <summary>
        /// The outer loop keeps one thread reading for the life of the connection. The inner loop
        /// frames messages from the chunks that Read returns.
        /// </summary>
        private void BeginListen()
        {
            var length = 0;

            while (true)
            {
                try
                {
                    // A fresh 4096-byte buffer is made each time the read loop restarts, so any
                    // partial message from before a failure is discarded.
                    var receiveBuffer = new byte[4096];
                    var count = 0;
                    var endReached = 0;
                    var msgStart = 0;
                    var findingEnd = false;

                    Tuple<int, byte[], bool> reply;

                    // Reads continue until the transport's flag is true; Item1 says how many bytes
                    // of Item2 are new.
                    while (!(reply = Read()).Item3)
                    {
                        length = reply.Item1;

                        try
                        {
                            var onRead = reply.Item2;
                            // Appends the chunk at endReached. Because CopyTo copies the whole
                            // array, Item2 must fit in the space left after endReached. count
                            // resumes scanning where the previous chunk stopped.
                            onRead.CopyTo(receiveBuffer, endReached);

                            for (; count < endReached + length; count++)
                            {
                                var c = receiveBuffer[count];

                                if (c == 0x07)
                                {
                                    // Handle Nack bytes ... these are passed through before the next message
                                    OnNackReceived();
                                    // Also drops any partly framed message, since the next start
                                    // character begins a new one.
                                    findingEnd = false;
                                    msgStart = count;
                                    continue;
                                }

                                // Start characters count only outside a message, so these letters
                                // inside a message body do not restart framing.
                                if (!findingEnd && (c == '<' || c == '[' || c == 'D' || c == 'S'))
                                {
                                    // First char detected
                                    msgStart = count;
                                    findingEnd = true;
                                    continue;
                                }

                                // A message ends at LF directly after CR. The decoded string keeps
                                // the CR LF, and ParsePassing's 40-character length includes them.
                                if (findingEnd && c == LF && count > 0 && receiveBuffer[count - 1] == CR)
                                {
                                    // Matches message start convention and ends in CR/LF
                                    // Process to end of CR/LF
                                    var str = Encoding.ASCII.GetString(receiveBuffer, msgStart, count - msgStart + 1);

                                    OnMessageReceived(str);

                                    // msgStart is left on the LF so that the reset test below can
                                    // see the last message ended on the chunk's final byte.
                                    msgStart = count;
                                    findingEnd = false;
                                }
                            }

                            // Example: a 40-byte passing arrives alone at offset 0. Its LF is at
                            // index 39, msgStart is 39, which equals 0 + 40 - 1, so the buffer
                            // goes back to the start. This applies only to chunks under 1024
                            // bytes.
                            if (length < 1024 && msgStart == endReached + length - 1 && !findingEnd)
                            {
                                // Reset if we are at the end of the buffer
                                count = 0;
                                endReached = 0;
                            }
                            else if (count >= 3 * 1024)
                            {
                                // Recenter the buffer if we are beyond 3/4 of the buffer
                                Array.Copy(receiveBuffer, msgStart, receiveBuffer, 0, count - msgStart);
                                // Once scanning passes 3072 bytes, the unconsumed tail from
                                // msgStart moves to the front, leaving room in the 4096-byte
                                // buffer for more chunks.
                                count = count - msgStart;
                                endReached = count;
                                msgStart = 0;
                            }
                            else
                            {
                                // Otherwise the next chunk is appended right after the scanned
                                // data.
                                endReached = count;
                            }
                        }
                        catch (Exception e)
                        {
                            DecoderLog.Warn("Error handling message", e);
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    // Disposal of the transport is the only way out of the loop.
                    break;
                }
                catch (Exception e)
                {
                    DecoderLog.Warn("Error reading from decoder.  Assuming disconnect", e);
                    length = 0;
                }

                // After the reader ends or fails, waits 10 s, reports a disconnect, and then tries
                // reading again on the same thread.
                Thread.Sleep(10000);
                CheckConnected(null);
            }
        }

        private void OnNackReceived()
        {
        }

        /// <summary>
        /// Sends the ACK command. It is also called internally for passings on unregistered
        /// channels and for aux events no subscriber matched.
        /// </summary>
        public void AcknowledgePassing()
        {
            Write(new byte[] {27, 17});
            Log(">> ACK [0x1B 0x11]");
        }

        /// <summary>
        /// Any non-blank message counts as a sign of life: it records the time, re-arms the 15 s
        /// watchdog and emits connected=true before dispatching by prefix. Parser exceptions are
        /// logged here so the read loop continues.
        /// </summary>
        private void OnMessageReceived(string msg)
        {
            if (string.IsNullOrWhiteSpace(msg))
            {
                return;
            }

            try
            {
                _timeOfLastMessage = DateTime.UtcNow;

                _connectionTimeoutTimer.Change(15000, -1);

                _connectionStateChanged.OnNext(true);

                // The DEPART_ and STOP_ prefixes begin with D and S, two of the start characters
                // BeginListen frames on.
                if (msg.StartsWith("<"))
                {
                    // We got a sensor message
                    ParsePassing(msg);
                }
                else if (msg.StartsWith("["))
                {
                    // We got a status message
                    Log(msg);
                    ParseStatus(msg);
                }
                else if (msg.StartsWith("DEPART_"))
                {
                    // We got a start message
                    Log(msg);
                    ParseStartMessage(msg);
                }
                else if (msg.StartsWith("STOP_"))
                {
                    // We got a stop message
                    Log(msg);
                    ParseStopMessage(msg);
                }
                else
                {
                    Log(msg);
                    DecoderLog.WarnFormat("Unknown message: {0}", msg);
                }
            }
            catch (Exception e)
            {
                DecoderLog.WarnFormat("Error handling message: {0}. {1}", msg, e);
            }
        }

        /// <summary>
        /// Expects a fixed-width line of exactly 40 characters including CR LF. Channel is at 1-3,
        /// transponder at 5-10, time hh mm ss and milliseconds at 12, 15, 18 and 21, then fields at
        /// 25, 28 and 31.
        /// </summary>
        private void ParsePassing(string msg)
        {
            if (msg.Length != 40)
            {
                Log("*** Invalid message length: " + msg.StripNewLine() + " ***");
                return;
            }

            var channel = msg.Substring(1, 3);
            var txNum = msg.Substring(5, 6);
            var hh = msg.Substring(12, 2);
            var mm = msg.Substring(15, 2);
            var ss = msg.Substring(18, 2);
            var ms = msg.Substring(21, 3);
            var round = msg.Substring(25, 2);
            var hits = msg.Substring(28, 2);
            var signal = msg.Substring(31, 1);
            var lb = msg.Substring(33, 4);

            if (!uint.TryParse(txNum, out uint tx))
            {
                Log($"Invalid transponder number: {tx} ({msg.StripNewLine()}");
                return;
            }

            if (!int.TryParse(hh, out int h) ||
               !int.TryParse(mm, out int m) ||
               !int.TryParse(ss, out int s) ||
               !int.TryParse(ms, out int mils))
            {
                Log("Invalid time: " + hh + " " + mm + " " + ss + " " + ms + " (" + msg);
                
                return;
            }

            // Example: 01:02:03.045 gives rawTicks 3723.045 and tsString "3723.045". PadLeft turns
            // 5 ms into ".005" rather than ".5".
            var rawTicks = (h * 3600) + (m * 60) + s + ((double)mils / 1000);
            var tsString = $"{(h * 3600) + (m * 60) + s}.{mils.ToString().PadLeft(3, '0')}";

            // If these fields fail to parse, they are left as 0 and the passing is still produced.
            short.TryParse(round, out short passinground);
            short.TryParse(hits, out short passinghits);
            short.TryParse(signal, out short passingsignal);

            var passingTs = _timestampOffset + RawTimeStamp.Parse(tsString);

            // A resend still reaches handlers, with its flag set, but it does not replace
            // _previousPassing.
            var isResend = _previousPassing.Channel == channel &&
                           _previousPassing.Transponder == tx &&
                           _previousPassing.Timestamp.Equals(passingTs);

              
            var p = new ChronelecPassing(
                channel,
                (int)tx,
                passingTs,
                DateTime.Now,
                passinghits,
                passinground,
                passingsignal == 3,
                rawTicks,
                isResend);

            Log($"{msg.StripNewLine()} [calculatedTs: {passingTs}, offset: {_timestampOffset}, resend: {isResend}]");
            
            if (!isResend)
            {
                _previousPassing = new PassingInfo(channel, tx, passingTs);
            }

            // MAN-channel events, and transponders 0 and 255, take the aux path and never reach
            // channel handlers, even on a registered channel.
            if (channel == "MAN" || tx == 0 || tx == 255)
            {
                // Treat transponder numbers 0 and 255 as photocell events
                ProcessAuxEvent(p);
                return;
            }

            // Passings on unregistered channels are logged and acknowledged here, since no
            // subscriber receives them.
            if (_registeredChannels.Contains(p.Loop))
            {
                _passingReceived.OnNext(p);
            }
            else
            {
                DecoderLog.WarnFormat("Passing received for unknown channel {0}", channel);
                AcknowledgePassing();
            }
        }

        /// <summary>
        /// Maps transponder 0 to Manual, and 255 to PhotocellCell2 on channel BOX or PhotocellCell1
        /// otherwise. A MAN-channel event with any other number maps to None and is logged and
        /// dropped without an acknowledgement.
        /// </summary>
        private void ProcessAuxEvent(ChronelecPassing pr)
        {
            var auxC = AuxChannel.None;

            if (pr.TransponderNumber == 0)
            {
                // Manual actuation
                auxC = (AuxChannel.Manual);
            }
            else if(pr.TransponderNumber == 255)
            {
                // Have to check where the message came from
                auxC = pr.Loop == "BOX" ? AuxChannel.PhotocellCell2 : AuxChannel.PhotocellCell1;
            }
            
            if (auxC == AuxChannel.None)
            {
                DecoderLog.Warn($"Unmapped aux event {pr.Loop}:{pr.TransponderNumber} ignored");
                return;
            }
            
            // Works on a snapshot, so a subscriber disposing during OnNext does not change the
            // dictionary being enumerated.
            var observers = _auxEventObservers.Values.ToList();

            var info = new ChronelecAuxInput(auxC, pr.Timestamp, pr.Time, pr.Timestamp.DoubleValue, pr.IsResend);

            var sent = false;
            
            foreach (var o in observers)
            {
                var loop = o.Item1;

                // Roles are checked in the order Photocell1, Photocell2, ManTrigger, TimeSync, and
                // the first match wins, so each subscriber gets at most one event. Example: a
                // CELL1 event and a loop whose only match is Photocell2Channel "CELL1" is
                // delivered as PhotocellCell2.
                if ((loop.Photocell1Channel == "CELL1" && info.Channel == AuxChannel.PhotocellCell1) ||
                    (loop.Photocell1Channel == "CELL2" && info.Channel == AuxChannel.PhotocellCell2) ||
                    (loop.Photocell1Channel == "MAN" && info.Channel == AuxChannel.Manual))
                {
                    o.Item2.OnNext(Tuple.Create(AuxChannel.PhotocellCell1, info));
                    sent = true;
                }
                else if ((loop.Photocell2Channel == "CELL1" && info.Channel == AuxChannel.PhotocellCell1) ||
                         (loop.Photocell2Channel == "CELL2" && info.Channel == AuxChannel.PhotocellCell2) ||
                         (loop.Photocell2Channel == "MAN" && info.Channel == AuxChannel.Manual))
                {
                    o.Item2.OnNext(Tuple.Create(AuxChannel.PhotocellCell2, info));
                    sent = true;
                }
                else if ((loop.ManTriggerChannel == "CELL1" && info.Channel == AuxChannel.PhotocellCell1) ||
                         (loop.ManTriggerChannel == "CELL2" && info.Channel == AuxChannel.PhotocellCell2) ||
                         (loop.ManTriggerChannel == "MAN" && info.Channel == AuxChannel.Manual))
                {
                    o.Item2.OnNext(Tuple.Create(AuxChannel.Manual, info));
                    sent = true;
                }
                else if ((loop.TimeSyncChannel == "CELL1" && info.Channel == AuxChannel.PhotocellCell1) ||
                         (loop.TimeSyncChannel == "CELL2" && info.Channel == AuxChannel.PhotocellCell2) ||
                         (loop.TimeSyncChannel == "MAN" && info.Channel == AuxChannel.Manual))
                {
                    o.Item2.OnNext(Tuple.Create(AuxChannel.TimeSync, info));
                    sent = true;
                }
            }

            // The decoder is acknowledged here only when no subscriber matched.
            if (!sent)
            {
                AcknowledgePassing();
            }
        }

        /// <summary>
        /// Needs at least 25 characters: hh:mm:ss at 1, 4 and 7, then four two-digit readings at
        /// 11, 14, 17 and 20.
        /// </summary>
        private void ParseStatus(string msg)
        {
            if (msg.Length < 25)
            {
                Log("Invalid status message: " + msg.StripNewLine());
                return;
            }

            var hh = msg.Substring(1, 2);
            var mm = msg.Substring(4, 2);
            var ss = msg.Substring(7, 2);
            var hr = msg.Substring(11, 2);
            var pr = msg.Substring(14, 2);
            var ts = msg.Substring(17, 2);
            var sp = msg.Substring(20, 2);

            if (!int.TryParse(hh, out int h) ||
               !int.TryParse(mm, out int m) ||
               !int.TryParse(ss, out int s))
            {
                Log("Invalid time: " + hh + " " + mm + " " + ss + " (" + msg.StripNewLine() + ")");
                return;
            }

            // Example: a status starting "[01:00:00" gives 3600 seconds and parses "3600.000".
            var rawTs = RawTimeStamp.Parse($"{(h * 3600) + (m * 60) + s}.000");

            // Syncs only when the decoder time is non-zero, the mode is software and no offset is
            // set yet, so a later status after ClearTimeSync syncs again.
            if (rawTs > RawTimeStamp.Zero)
            {
                if(_timeSyncMode == TimeSyncMode.Software && _timestampOffset == RawTimeStamp.Zero)
                { 
                    SyncTime(rawTs);
                }
            }

            // Unparseable readings are left as 0 and the status is still published.
            short.TryParse(hr, out short hitrssi);
            short.TryParse(pr, out short prewarnrssi);
            short.TryParse(ts, out short truesignal);
            short.TryParse(sp, out short sigpower);

            // The channel is always "STA". The third argument is the decoder time plus the current
            // offset.
            _decoderStatusChanged.OnNext(
                new ChronelecDecoderStatus("STA", rawTs, rawTs + _timestampOffset, hitrssi, prewarnrssi, truesignal, sigpower));
        }

        /// <summary>
        /// In software mode, the offset becomes the current time with decoder time zero; in
        /// hardware mode, the decoder clock is set. It then raises the started notification and
        /// asks for status after 1.1 s.
        /// </summary>
        private void ParseStartMessage(string msg)
        {
            SyncTime(RawTimeStamp.Zero);
            
            _decoderStarted.OnNext(Unit.Default);

            // The last continuation runs only if the one before it faulted, and it reads that
            // task's exception.
            Task.Delay(1100)
                .ContinueWith(r => this.GetStatus())
                .ContinueWith(x =>
                {
                    try
                    {
                        var v = x.Exception;
                    }
                    catch (Exception ex)
                    {
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Clears the software offset, raises the stop notification that RestartDecoder waits for,
        /// and asks for status after 1.1 s.
        /// </summary>
        private void ParseStopMessage(string msg)
        {
            ClearTimeSync();   
            
            _decoderStopped.OnNext(Unit.Default);

            Task.Delay(1100)
                .ContinueWith(r => this.GetStatus())
                .ContinueWith(x =>
                {
                    try
                    {
                        var v = x.Exception;
                    }
                    catch (Exception ex)
                    {
                    }
                }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// All decoder traffic goes to the "Decoder" logger at debug level with newlines stripped.
        /// </summary>
        private void Log(string msg)
        {
            _decoderMessageLog.Debug(msg.StripNewLine());
        }

        /// <summary>
        /// Only the status poll is stopped here; the method is virtual so subclasses can extend it.
        /// </summary>
        public virtual void Dispose()
        {
            _statusTimer.SafeDispose();
            _statusTimer = null;
        }
    }
}
