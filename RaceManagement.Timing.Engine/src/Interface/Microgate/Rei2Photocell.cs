/*
 * Reads fixed 20-byte frames from a serial photocell, decodes their ASCII time, info and code
 * fields, and republishes them as aux messages, start triggers and connection status through Rx
 * subjects. Connect opens the port at 9600 baud and runs BeginListen on a background task, which
 * accumulates bytes and hands them to ParseBuffer, which cuts out frames starting with 0x02 and
 * passes each to ParseMessage. Device times are milliseconds since midnight, shifted by an offset
 * kept in three fields shared under _offsetLock. _lastOffset comes from the decoder proxy's
 * TimeSync messages, _offset is promoted from it on a start command, and _tempOffset is estimated
 * from the decoder's current timestamp; a stop or finish frame clears all three.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;

namespace RaceManagement.Timing.Engine.Interface.Microgate
{
    public class Rei2Photocell : IPhotocell, ITimingDevice, IDisposable
    {
        private readonly string _comPort;
        private readonly IDecoderProxy _decoderProxy;
        private readonly ILogger _logger;
        private readonly ILogger _decoderLog;
        private ISerialPort _serialPort;
        private CancellationTokenSource _cancellationToken;
        private Task _listenTask;

        /// <summary>
        /// Incremented atomically for each published aux message, so messages are numbered from 1
        /// upwards.
        /// </summary>
        private int _index;
        /// <summary>
        /// Latest offset taken from a decoder time sync; it affects timestamps only after a start
        /// command copies it into _offset.
        /// </summary>
        private RawTimeStamp? _lastOffset;
        /// <summary>
        /// The offset in force; when set it takes precedence over _tempOffset.
        /// </summary>
        private RawTimeStamp? _offset;
        /// <summary>
        /// Fallback estimate of the decoder's current time minus the device time, used only while
        /// _offset is null.
        /// </summary>
        private RawTimeStamp? _tempOffset;

        private readonly Subject<AuxMessage> _auxMessageReceived = new Subject<AuxMessage>();
        private readonly Subject<bool> _connectionStatus = new Subject<bool>();
        private readonly Subject<RawTimeStamp?> _startTrigger = new Subject<RawTimeStamp?>();
        /// <summary>
        /// Guards the three offset fields, which are written from the decoder subscription, the
        /// listen task and CalculateTempOffset's continuation.
        /// </summary>
        private readonly object _offsetLock = new object();

        public Rei2Photocell(string comPort, IDecoderProxy decoderProxy, ISerialPort serialPort, ILogger logger)
        {
            _comPort = comPort;
            _serialPort = serialPort;
            _decoderProxy = decoderProxy;
            _logger = logger;
            _decoderLog = Log4NetLogger.LoggerFor("Decoder");

            // Subscribed in the constructor, so sync offsets are collected before Connect.
            // Clearing _tempOffset lets CalculateTempOffset, which skips work while an estimate
            // exists, compute a fresh one if _offset is still unset.
            decoderProxy.AuxMessageReceived.Where(x => x.Channel == AuxChannel.TimeSync).Subscribe(x =>
            {
                lock (_offsetLock)
                {
                    _decoderLog.Debug($"pre-setting time offset to {x.Timestamp} - sync source {x.Channel}");
                    _lastOffset = new RawTimeStamp(x.Timestamp.ToTimeStamp());
                    _tempOffset = null;
                }
            });
        }

        public IObservable<AuxMessage> AuxMessageReceived => _auxMessageReceived;

        public Loop Loop => _decoderProxy.Loop;

        public bool IsConnected { get; private set; }

        public string ConnectionDetails { get; private set; }

        public IDictionary<string, string> DeviceInfo { get; private set; }

        public IObservable<bool> ConnectionStatus => _connectionStatus;

        public bool CanResyncPassings => false;

        public IObservable<ConnectionError> ConnectionError { get; private set; }

        public IObservable<RawTimeStamp?> StartTrigger => _startTrigger;

        public void AcknowledgePassing()
        {
            // probably not required. only needs doing for old pctv blackbox
        }

        /// <summary>
        /// Returns an already completed task. TryDisconnect runs first so a reconnect closes any
        /// open port and cancels its listen loop before reopening. Any exception reports
        /// disconnected status and returns false.
        /// </summary>
        public Task<bool> Connect()
        {
            _logger.DebugFormat("Connecting to protocell over serial on port {0}", _comPort);

            try
            {
                TryDisconnect();
                _serialPort.Open(_comPort, 9600, 8, StopBits.One);
                _cancellationToken = new CancellationTokenSource();
                // Passing the token to Task.Run as well stops the loop from being scheduled at all
                // if the token is cancelled first.
                _listenTask = Task.Run(() => BeginListen(_cancellationToken.Token), _cancellationToken.Token);

                IsConnected = _serialPort.IsOpen;
                _connectionStatus.OnNext(_serialPort.IsOpen);

                return Task.FromResult(_serialPort.IsOpen);
            }
            catch (Exception e)
            {
                NotifyDisconnected();
                _logger.Error($"Error Connecting to decoder over serial on port {_comPort}", e);

                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Disconnected status is published only when the port ends up closed; if closing fails,
        /// the status stays unchanged.
        /// </summary>
        public void Disconnect()
        {
            if (TryDisconnect())
            {
                NotifyDisconnected();
            }
        }

        private void NotifyDisconnected()
        {
            IsConnected = false;
            _connectionStatus.OnNext(false);
        }

        /// <summary>
        /// Returns true when the port is closed afterwards, including when it was never open. Any
        /// exception from closing or cancelling is returned as false instead of being thrown.
        /// </summary>
        private bool TryDisconnect()
        {
            try
            {
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    _serialPort.Close();
                    _cancellationToken.Cancel();
                }

                return !_serialPort.IsOpen;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The port is disposed even when TryDisconnect could not close it.
        /// </summary>
        public void Dispose()
        {
            TryDisconnect();
            _serialPort.Dispose();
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

        public void BeginListen(CancellationToken ct)
        {
            try
            {
                // Holds partial frames across reads; ParseBuffer returns the unconsumed tail,
                // which becomes the new buffer.
                var readBuffer = new List<byte>();

                // Read and parse errors are swallowed so one bad read does not stop listening.
                // Cancellation ends the loop, as does a port found closed after a failed read.
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        var moreData = _serialPort.Read();
                        // An empty read is a failed read (the port wrapper logs it): pause before
                        // the next attempt.
                        if (moreData.Length == 0 && ct.WaitHandle.WaitOne(500))
                        {
                            break;
                        }

                        // After an empty read whose pause timed out, nothing is added and the
                        // buffer is only rescanned.
                        readBuffer.AddRange(moreData);
                        readBuffer = ParseBuffer(readBuffer);
                    }
                    catch (TimeoutException)
                    {
                        // No data within the read timeout: the line is idle, read again at once.
                    }
                    catch (Exception)
                    {
                        // ignored...
                        if (ct.WaitHandle.WaitOne(500))
                        {
                            break;
                        }

                        // A closed port after a failed read means the connection is gone, so
                        // closed status is published and the loop ends; otherwise it reads again.
                        if (!_serialPort.IsOpen)
                        {
                            NotifyDisconnected();
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // ignored...
            }
        }

        /// <summary>
        /// Scans for the 0x02 start byte and takes the next 20 bytes as a frame; ParseMessage, not
        /// this method, checks the closing byte. For example, with 25 bytes and 0x02 at index 3,
        /// bytes 3 to 22 are parsed and the 2 bytes at 23 and 24 are returned. With 0x02 at index
        /// 10 of 25 bytes, the frame is incomplete and all 25 bytes are kept.
        /// </summary>
        private List<byte> ParseBuffer(List<byte> buffer)
        {
            var p = 0;
            var lastEnd = 0;
            while (p < buffer.Count)
            {
                if (buffer[p] == 0x02)
                {
                    // Stops here and keeps everything from lastEnd, so the next read can complete
                    // the frame.
                    if (buffer.Count < p + 20)
                    {
                        // not enough data for a columbus message
                        break;
                    }

                    var newMessage = new byte[20];
                    buffer.CopyTo(p, newMessage, 0, 20);
                    ParseMessage(newMessage);
                    p += 20;
                    lastEnd = p;
                }
                else
                {
                    p++;
                }
            }

            // Bytes before the end of the last parsed frame are dropped. Bytes after it are kept
            // and scanned again on the next call.
            return buffer.Skip(lastEnd).ToList();
        }

        /// <summary>
        /// The whole parse holds _offsetLock, so offset promotion, use and clearing cannot
        /// interleave with a sync message.
        /// </summary>
        private void ParseMessage(byte[] msg)
        {
            lock (_offsetLock)
            {
                if (msg.Length == 20 && msg[0] == 0x02 && msg[19] == 0x03)
                {
                    // STX T1 T1 : H1 H1 : M1 M1 : S1 S1 : MS MS MS E M1 M1 ETX
                    // 02 34 30 3A 33 37 3A 32 32 3A 30 30 30 30 30 30 30 31 31 03
                    // format of MS M1 M1:
                    //      0xx = 0xxms m1=0 m2=0
                    //      1xx = 1xx00ms m1=0 m2=0
                    //      2xx = 2xx0ms m1=0 m2=0
                    //      3xx = 3xxms m1=0 m2=0
                    //      4xx = 4xxms m1=0 m2=0
                    //      5xx = 5xxms m1=1 m2=0
                    //      6xx = 06xx0ms m1=1 m2=0
                    //      7xx = 6xx0ms m1=1 m2=0
                    //      8xx = 8xxms m1=1 m2=0
                    //      9xx = 9xxms m1=1 m2=0

                    try
                    {
                        // Fixed positions: hours at 1–2, minutes at 4–5, seconds at 7–8, with
                        // separators between them.
                        var hr = int.Parse(Encoding.ASCII.GetString(msg, 1, 2));
                        var min = int.Parse(Encoding.ASCII.GetString(msg, 4, 2));
                        var sec = int.Parse(Encoding.ASCII.GetString(msg, 7, 2));
                        // Only two of the three millisecond digits are read and then multiplied by
                        // 10, giving 10 ms resolution. The later checks for 0, 100 and 200 compare
                        // this scaled value, so "20" means 200.
                        var ms = int.Parse(Encoding.ASCII.GetString(msg, 10, 2)) * 10;

                        // Three digits at 13–15, later parsed into val, which falls back to 0 when
                        // the text is not numeric.
                        var info = Encoding.ASCII.GetString(msg, 13, 3);

                        var code = Encoding.ASCII.GetString(msg, 17, 1);
                        var photocell = Encoding.ASCII.GetString(msg, 18, 1);

                        // 0 = start, 1 = finish
                        // used to determine which of the pair can act as a trigger

                        if (code == "0" && ms == 0 && _lastOffset != null)
                        {
                            // The latest sync offset takes effect only on a start command, so a
                            // sync that arrives mid-run doesn't change times until the next start.
                            _decoderLog.Debug($"Setting time offset to {_lastOffset.Value}");
                            _offset = _lastOffset;
                        }

                        // Milliseconds since midnight: 01:02:03 with digits "45" gives (3600 + 120
                        // + 3) * 1000 + 450 = 3723450.
                        var ticks = ((hr * 3600) + (min * 60) + sec) * 1000 + ms;

                        var unadjustedTime = new RawTimeStamp(ticks);

                        // Uses _offset if set, else _tempOffset, else zero, so events before any
                        // sync carry unadjusted device time.
                        var adjustedTime = unadjustedTime + (_offset ?? _tempOffset ?? RawTimeStamp.Zero);

                        var val = int.TryParse(info, out var temp) ? temp : 0;

                        _decoderLog.Debug($"{Encoding.ASCII.GetString(msg)} offset: [{_offset}] tempOffset: [{_tempOffset}] ts: {adjustedTime}");

                        // magnetic 'start-ready' event. "armed"
                        if (code == "1" || code == "2")
                        {
                            // Code "1" is published with no flags, and code "2" with
                            // Rio2TriggerReady.
                            var flags = AuxInputFlag.None;
                            if (code == "2")
                            {
                                flags |= AuxInputFlag.Rio2TriggerReady;
                            }

                            NotifyAuxMessageReceived(adjustedTime, unadjustedTime.DoubleValue, flags, val);

                            // if we didn't have enough time to calculate offset from a sync message, we can use the
                            // magnetic event
                            if (!_offset.HasValue && !_tempOffset.HasValue)
                            {
                                // Runs only when neither kind of offset exists, so a known offset
                                // is never replaced by an estimate.
                                CalculateTempOffset(unadjustedTime);
                            }
                        }
                        // start timing event
                        else if (code == "0")
                        {
                            if (ms == 0)
                            {
                                // start command
                                // We can't make use of photocell events unless we've already sync'd the device

                                _startTrigger.OnNext(_offset == null ? (RawTimeStamp?)null : adjustedTime);
                                // Published after the trigger, carrying ProTimerChangeRequested
                                // and the time adjusted by whichever offset applies.
                                NotifyAuxMessageReceived(adjustedTime, unadjustedTime.DoubleValue, AuxInputFlag.ProTimerChangeRequested, val);

                                // this isn't necessarily required, as the unit will only send syncs every 10 seconds or so, so we'll already have an
                                // offset established. but this helps to get an initial offset quicker
                                CalculateTempOffset(unadjustedTime);
                            }
                            else if (ms == 200 || ms == 100)
                            {
                                // Start and finish take the decoder's current time rather than the
                                // frame's time, and are published from a background task. Values
                                // 200 and 100 map to Start and Finish, and a timestamp not above
                                // zero is dropped.
                                Task.Run(async () =>
                                {
                                    if (_decoderProxy != null)
                                    {
                                        var now = await _decoderProxy.GetCurrentTimestamp();
                                        if (now > RawTimeStamp.Zero)
                                        {
                                            NotifyAuxMessageReceived(now, now.DoubleValue, ms == 200 ? AuxInputFlag.Start : AuxInputFlag.Finish, val);
                                        }
                                    }
                                });

                                // The lock is already held on this thread and Monitor is
                                // reentrant, so this does not block. After the clear, the next run
                                // needs a new sync or estimate before times are adjusted.
                                lock (_offsetLock)
                                {
                                    _decoderLog.Debug("Stop - clearing offsets");
                                    _offset = null;
                                    _lastOffset = null;
                                    _tempOffset = null;
                                }
                            }
                            else
                            {
                                // unknown
                                _decoderLog.Debug($"Unknown MS {ms} for start/stop command");
                            }
                        }
                        else
                        {
                            // Codes 3 to 6 map to channel flags. Any other code is logged and
                            // produces no message.
                            AuxInputFlag f;
                            switch (code)
                            {
                                case "3":
                                    f = AuxInputFlag.Rio2Channel3;
                                    break;
                                case "4":
                                    f = AuxInputFlag.Rio2Channel4;
                                    break;
                                case "5":
                                    f = AuxInputFlag.Rio2Channel5;
                                    break;
                                case "6":
                                    f = AuxInputFlag.Rio2Channel6;
                                    break;
                                default:
                                    _logger.Debug("Unknown message type " + code);
                                    f = AuxInputFlag.None;
                                    break;
                            }

                            if (f != AuxInputFlag.None)
                            {
                                NotifyAuxMessageReceived(adjustedTime, unadjustedTime.DoubleValue, f, val);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A non-numeric time field throws in int.Parse before anything is
                        // published, so the frame yields no event.
                        _decoderLog.Error("Faied to parse message [" + Encoding.ASCII.GetString(msg) + "]", e);
                    }
                }
                else
                {
                    // Frames with the wrong length or missing start or end bytes are logged as hex
                    // and otherwise ignored.
                    _decoderLog.Warn("Invalid message " + string.Join(" ", msg.Select(x => x.ToString("X2"))));
                }
            }
        }

        /// <summary>
        /// Every message is tagged PhotocellCell1 whatever the code, and carries the local UTC
        /// receipt time alongside the adjusted and raw device times.
        /// </summary>
        private void NotifyAuxMessageReceived(RawTimeStamp offsetTimestamp, double rawTimestamp, AuxInputFlag flags, int info)
        {
            // Interlocked because this runs from both the listen task and the background task that
            // publishes start and finish.
            var idx = Interlocked.Increment(ref _index);

            _auxMessageReceived.OnNext(new AuxMessage(_decoderProxy.Loop, idx, AuxChannel.PhotocellCell1, offsetTimestamp, DateTime.UtcNow, false, false,
                rawTimestamp, false, flags, info));
        }

        /// <summary>
        /// Works asynchronously: the offset is set later in a continuation, possibly after further
        /// frames have been parsed with no offset.
        /// </summary>
        private void CalculateTempOffset(RawTimeStamp ts)
        {
            if (_offset != null)
            {
                return;
            }

            // kick off a task to get sync time, and calculate offset until we have something from the decoder
            _decoderProxy.GetCurrentTimestamp().ContinueWith(t =>
            {
                lock (_offsetLock)
                {
                    // Checked again under the lock, since a sync or an earlier continuation may
                    // have set an offset while the request was pending.
                    if (_offset.HasValue || _tempOffset.HasValue)
                    {
                        return;
                    }

                    if (!_tempOffset.HasValue && t.IsCompleted && !t.IsFaulted)
                    {
                        _decoderLog.Debug($"Setting temp offset to {t.Result} - call to GetCurrentTimestamp");
                        // The decoder's time is requested after the event, so the delay between
                        // event and reply is included in the estimate.
                        _tempOffset = new RawTimeStamp(t.Result.ToTimeStamp()) - ts;
                    }
                    else if (_tempOffset.HasValue)
                    {
                        _decoderLog.Debug("Ignoring manual time sync - Offset already set");
                    }
                    else if (t.IsFaulted)
                    {
                        _decoderLog.Debug($"Ignoring manual time sync - task failed: {t.Exception}");
                    }
                }
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
        }
    }
}
