/*
 * Drives a one-line LED display from the timing engine, formatting each text for the configured
 * Model and sending it over the serial port or, for StByronSigma3000TNO, over TCP. Start opens the
 * link, loads timing settings and subscribes to remaining-duration and session changes; when no
 * race is running it shows a clock instead. Duration, session and clock callbacks run on one
 * scheduler, so they are handled one at a time, while the SpSystemsAlgeSq3VT100 resend timer and
 * Test run on other threads and share _lastAlgeMessage under _algeLock. SendMessage is the single
 * path to the hardware and drops all output while Enabled is false. State publishes "disabled",
 * "connected", "errored" or the serial port's own states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using RaceManagement.Core.Model.Display;
using RaceManagement.Timing.Engine;
using RaceManagement.Timing.Engine.Model;

namespace ObriNoService.Displays
{
    public class SingleLineLedDisplay : ISingleLineLedDisplay
    {
        private readonly ITimingEngine _timingEngine;
        private readonly ISerialPort _serialPort;
        private TcpClient _tcpClient;
        /// <summary>
        /// BehaviorSubject keeps the latest state, so a new subscriber gets it at once; it starts
        /// as "disabled" before any connection attempt.
        /// </summary>
        private readonly BehaviorSubject<string> _stateChanged = new BehaviorSubject<string>("disabled");
        private readonly List<IDisposable> _disposables = new List<IDisposable>();
        private readonly ITimingSettings _timingSettings;
        private readonly ILogger _logger;
        private string _currentValue;
        private IDisposable _durationChangedSubscription;
        private IDisposable _sessionChangedSubscription;
        private IDisposable _currentTimeSubscription;
        private IDisposable _timingSettingsSubscription;
        private bool _enabled;
        private readonly IScheduler _scheduler;
        private bool _showCurrentTime;
        /// <summary>
        /// Fixed leading bytes of every SendToE2000Display frame.
        /// </summary>
        private static readonly byte[] E2000Sync = { 0x24, 0x57, 0x52, 0x4C, 0x3E };
        private bool _testRunning;
        /// <summary>
        /// Last complete SpSystemsAlgeSq3VT100 frame, resent every second by _algeTimer; read and
        /// written only under _algeLock.
        /// </summary>
        private byte[] _lastAlgeMessage;
        private readonly object _algeLock = new object();
        private IDisposable _algeTimer;
        private Dictionary<string, string> _additionalSettings;
        private string _lastTcpError;
        private SingleLineDisplayModel _model;

        public SingleLineLedDisplay(ITimingEngine timingEngine, ISerialPort serialPort, ITimingSettings timingSettings, ILogger logger, IScheduler scheduler = null)
        {
            // When no scheduler is injected, a single background event-loop thread runs every
            // callback observed on _scheduler in order, so duration, session and clock updates
            // never overlap.
            _scheduler = scheduler ?? new EventLoopScheduler(a =>
                                      new Thread(a)
                                      {
                                          Name = "Lapcounter Loop",
                                          IsBackground = true
                                      });
            _timingEngine = timingEngine;
            _serialPort = serialPort;
            _timingSettings = timingSettings;
            _logger = logger;

            // Serial port states pass through only while Enabled; otherwise they are reported as
            // "disabled". This subscription lives until Dispose, not Stop.
            _disposables.Add(_serialPort.StateChanged.Subscribe(s => _stateChanged.OnNext(Enabled ? s : "disabled")));

            // 50 isn't 1, 2 or 3, so BuildLuminicityHexValue takes its default branch until a
            // caller sets a different value.
            Luminicity = 50;
            Enabled = false;
            DisplayId = 1;
        }

        public bool Enabled
        {
            get { return _enabled; }
            // Setting false publishes "disabled" at once; setting true publishes nothing, so State
            // changes only with the next port or TCP event.
            set
            {
                _enabled = value;
                if (!value)
                {
                    _stateChanged.OnNext("disabled");
                }
            }
        }

        public bool CanEnable { get; set; }
        public string ConnectionDetails
        {
            // The same ComPort string is parsed as an IP address for the TCP model.
            get { return ComPort; }
        }

        public string Name { get; set; }

        public IObservable<string> State { get { return _stateChanged; } }
        public string LastError
        {
            // The TCP error is reported only once a TCP client exists; otherwise the serial port's
            // error is used.
            get { return _tcpClient == null ? _serialPort.LastError : _lastTcpError; }
        }
        public string LastWarning { get; set; }

        public void Start()
        {

            // Only LedSynergyLumin and SpSystemsAlgeSq3VT100 get their own baud rates; every other
            // serial model uses 9600. The value is ignored for the TCP model.
            var baudrate = Model == SingleLineDisplayModel.LedSynergyLumin ? 115200
                         : Model == SingleLineDisplayModel.SpSystemsAlgeSq3VT100 ? 2400
                         : 9600;
            if (Model == SingleLineDisplayModel.StByronSigma3000TNO)
            {
                // Start may run again, so any earlier client is disposed before a new one replaces
                // it.
                if (_tcpClient != null)
                {
                    _tcpClient.SafeDispose();
                }
                try
                {
                    _tcpClient = new TcpClient { SendTimeout = 2000, ReceiveTimeout = 2000 };
                    // IPAddress.Parse throws on a ComPort that isn't an IP address; the catch
                    // below turns that into "errored" with the exception's message.
                    _tcpClient.ConnectAsync(IPAddress.Parse(ConnectionDetails), 4444).ContinueWith(t =>
                    {
                        // A continuation runs only after the task has finished, so this branch is
                        // the faulted or cancelled case; the first inner exception supplies
                        // LastError.
                        if (!t.IsCompleted || t.IsFaulted || t.IsCanceled)
                        {
                            var firstException = t.Exception == null ? null : t.Exception.InnerExceptions.FirstOrDefault();
                            _lastTcpError = firstException != null ? firstException.Message : "";
                            _stateChanged.OnNext("errored");
                        }
                        else if (t.IsCompleted)
                        {
                            _stateChanged.OnNext("connected");
                        }
                    });
                }
                catch (Exception ex)
                {
                    _lastTcpError = ex.Message;
                    _stateChanged.OnNext("errored");
                }
            }
            else
            {
                _serialPort.Open(ComPort, baudrate, 2000);
            }
            // Settings load before the subscription and the ShowClockWhenIdle check below, so both
            // see stored values.
            _timingSettings.Load();
            _timingSettingsSubscription = _timingSettings.SettingChanged.Where(x => x.Item1 == TimingSettingKey.ShowClockWhenIdle)
                .Subscribe(x => OnShowClockChanged(x.Item2));

            // With no race loaded, the clock starts at once if the setting allows it; otherwise
            // the display stays as it is until the engine reports something.
            if (_timingEngine.Race == null && _timingSettings.ShowClockWhenIdle)
            {
                ShowClock();
            }

            _durationChangedSubscription = _timingEngine.RemainingDurationChanged.ObserveOn(_scheduler).Subscribe(m =>
            {
                // A duration update means a race is running, so a running clock is stopped; during
                // Test the clock state is left alone.
                if (_showCurrentTime && !_testRunning)
                {
                    // Clearing _currentValue makes sure the first race value after the clock is
                    // always sent.
                    _currentValue = null;
                    _showCurrentTime = false;
                    _currentTimeSubscription.SafeDispose();
                }
                // Values are uppercased and compared with the last one sent, so repeated identical
                // updates don't reach the hardware; for example "5 laps" twice sends "5 LAPS"
                // once.
                var binaryValue = (m.FormattedValue ?? string.Empty).ToUpper();
                if (binaryValue != _currentValue)
                {
                    SendMessage(binaryValue, m.IsLastLap, m.HasFinished);
                }
                _currentValue = binaryValue;
            });
            _sessionChangedSubscription = _timingEngine.SessionChanged.ObserveOn(_scheduler).Subscribe(x =>
            {
                // A null second item means the session ended, so the clock is shown even if
                // ShowClockWhenIdle is off; any other session stops the clock and resets
                // _currentValue so the next duration is sent.
                if (x.Item2 == null)
                {
                    ShowClock();
                }
                else
                {
                    _showCurrentTime = false;
                    _currentTimeSubscription.SafeDispose();
                    _currentValue = null;
                }
            });

            if (Model == SingleLineDisplayModel.SpSystemsAlgeSq3VT100)
            {
                // Observable.Interval without a scheduler argument ticks on the default Rx
                // scheduler, not _scheduler, hence the lock around the shared frame. Ticks are
                // skipped while Test runs.
                _algeTimer = Observable.Interval(TimeSpan.FromSeconds(1)).Where(t => !_testRunning).Subscribe(x =>
                {
                    lock (_algeLock)
                    {
                        //keep resending last message because ALGE sm3 displays can't keep time, or lose connection temporarily and display default message until new message received
                        if (_lastAlgeMessage != null && _lastAlgeMessage.Length > 0)
                        {
                            _serialPort.Send(_lastAlgeMessage);
                        }
                    }
                });
            }
            else
            {
                // When the model is no longer SpSystemsAlgeSq3VT100, a timer from an earlier Start
                // is stopped and its stored frame dropped so nothing stale is resent.
                if (_algeTimer != null)
                {
                    _algeTimer.Dispose();
                    lock (_algeLock)
                    {
                        _lastAlgeMessage = null;
                    }
                }
            }
        }

        /// <summary>
        /// Called when ShowClockWhenIdle changes.
        /// </summary>
        private void OnShowClockChanged(string stringVal)
        {
            bool enabled;
            // bool.TryParse ignores case; anything unparsable counts as false.
            var parsed = bool.TryParse(stringVal, out enabled) && enabled;
            _showCurrentTime = parsed;
            if (parsed)
            {
                // Turning the setting on during a race only sets the flag; the clock starts later
                // through the session handler.
                if (_timingEngine.Race == null)
                {
                    ShowCurrentTime();
                }
            }
            else
            {
                // Turning it off leaves the clock subscription alive, but its filter now drops
                // every tick, and the display is blanked.
                SendMessage("", false, false);
            }
        }

        /// <summary>
        /// Sets the flag before ShowCurrentTime, which does nothing while the flag is false.
        /// </summary>
        public void ShowClock()
        {
            _showCurrentTime = true;
            ShowCurrentTime();
        }

        private void ShowCurrentTime()
        {
            if (_showCurrentTime)
            {
                _currentTimeSubscription.SafeDispose();
                // Polls every 250 ms on _scheduler and sends only when the text changes, so
                // "HH:mm:ss" goes out about once a second without a whole second of lag. Replacing
                // the previous subscription first keeps two clocks from running at once.
                _currentTimeSubscription = Observable.Interval(TimeSpan.FromMilliseconds(250), _scheduler).Where(x => _showCurrentTime && !_testRunning)
                    .Select(t => FormatCurrentTime())
                    .DistinctUntilChanged(t => t)
                    .Subscribe(m => SendMessage(m, false, false));
            }
        }

        private string FormatCurrentTime()
        {
            // These two models get five characters whose colon blinks: 14:05:08 gives "14:05",
            // 14:05:09 gives "14 05". DistinctUntilChanged still sends each toggle.
            if (Model == SingleLineDisplayModel.SpSystemsAlgeSq3VT100 || Model == SingleLineDisplayModel.RotaryE2000)
            {
                return DateTime.Now.Second % 2 == 0 ? DateTime.Now.ToString("HH:mm") : DateTime.Now.ToString("HH mm");
            }
            return DateTime.Now.ToString("HH:mm:ss");
        }

        /// <summary>
        /// Tears down everything Start created and publishes "disabled" through Enabled. The serial
        /// state relay from the constructor stays subscribed.
        /// </summary>
        public void Stop()
        {
            _durationChangedSubscription.SafeDispose();
            _sessionChangedSubscription.SafeDispose();
            _currentTimeSubscription.SafeDispose();
            _timingSettingsSubscription.SafeDispose();
            _algeTimer.SafeDispose();
            lock (_algeLock)
            {
                _lastAlgeMessage = null;
            }

            // Close and dispose errors are ignored, so Stop always reaches the final step.
            try
            {
                _serialPort.Close();
                _tcpClient.SafeDispose();
            }
            catch (Exception)
            { }

            Enabled = false;
        }

        public string ComPort { get; set; }
        public int Luminicity { get; set; }
        public int DisplayId { get; set; }
        /// <summary>
        /// Never returns null: with no dictionary set, the getter hands out a new empty one, so
        /// later changes to it aren't kept. Setting it re-parses the Sigma font.
        /// </summary>
        public Dictionary<string, string> AdditionalSettings
        {
            get { return _additionalSettings ?? new Dictionary<string, string>(); }
            set
            {
                _additionalSettings = value;
                ParseSettings(AdditionalSettings);
            }
        }

        /// <summary>
        /// Re-parses the settings as well, so Model and AdditionalSettings may be assigned in
        /// either order and SigmaFont still ends up right.
        /// </summary>
        public SingleLineDisplayModel Model
        {
            get { return _model; }
            set
            {
                _model = value;
                ParseSettings(AdditionalSettings);
            }
        }

        private void ParseSettings(IReadOnlyDictionary<string, string> settings)
        {
            if (Model == SingleLineDisplayModel.StByronSigma3000DN || Model == SingleLineDisplayModel.StByronSigma3000TNO)
            {
                string fontVal;
                // Only a "Font" value of exactly one character is used; missing, empty or longer
                // values fall back to '1'. Non-Sigma models leave SigmaFont unchanged.
                SigmaFont = settings.TryGetValue("Font", out fontVal) && fontVal.Length == 1 ? fontVal[0] : '1';
            }
        }

        /// <summary>
        /// Single gate for all output: nothing is sent while disabled, models without a case send
        /// nothing, and any exception from a sender is logged at Info and swallowed, so one failed
        /// write doesn't end the Rx subscription that called it.
        /// </summary>
        private void SendMessage(string message, bool lastLap, bool finished)
        {
            if (!Enabled) return;
            try
            {
                switch (Model)
                {
                    case SingleLineDisplayModel.TagHL980:
                        SendToTagHl980(message);
                        break;
                    case SingleLineDisplayModel.PloyCompPower:
                        SendToPloyCompGtxStatic(message);
                        break;
                    case SingleLineDisplayModel.LedSynergyLumin:
                        SendToLedSynergyLumin(message);
                        break;
                    case SingleLineDisplayModel.RotaryE2000:
                        SendToE2000Display(message);
                        break;
                    case SingleLineDisplayModel.StByronSigma3000DN:
                    case SingleLineDisplayModel.StByronSigma3000TNO:
                        SendToSigma3000Display(message);
                        break;
                    case SingleLineDisplayModel.SpSystemsAlgeSq3VT100:
                        SendToAlgeDisplay(message, lastLap, finished);
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Info(string.Format("Failed to send message to display {0}. {1}",Model, ex));
            }
        }

        /// <summary>
        /// Builds a fixed 12-byte frame: start byte, display id, brightness, then the text
        /// right-aligned from index 3.
        /// </summary>
        private void SendToTagHl980(string message)
        {
            var buffer = new byte[12];
            buffer[0] = 0x02;
            // 48 + DisplayId gives the ASCII digit, so DisplayId 1 becomes '1'; only the low byte
            // of the int is kept.
            buffer[1] = BitConverter.GetBytes(48 + DisplayId)[0];
            buffer[2] = BuildLuminicityHexValue();
            buffer[10] = 0x20;
            buffer[11] = 0x0a;
            // PadLeft doesn't truncate; eight characters fill indexes 3 to 10, so a longer message
            // overruns the buffer, and CopyTo throws into SendMessage's catch.
            Encoding.ASCII.GetBytes(message.PadLeft(8, ' ')).CopyTo(buffer, 3);
            _serialPort.Send(buffer);
        }

        /// <summary>
        /// Fixed preamble, the text right-aligned to eight characters, an end byte, then an XOR of
        /// every earlier byte.
        /// </summary>
        private void SendToPloyCompGtxStatic(string message)
        {
            var data = new List<byte>
            {
                0x00, 0x01, (byte)DisplayId, 0x03, 0xD1, 0x30, 0x30, 0x31, 0x30, // 8 chars free ASCII data
                0x31, 0x30, 0x31, 0x33, 0x31, 0x31, 0x32, // header
                0x30, 0x30, 0x30, 0x30, 0x32, // platform ID
                0x33, 0x35, 0x39, // module ID
                0xFF, // DangerConfiguration
                0xE9, // LoadSetting
                0xC1, // Repaction
                0x80, // LampTest
            };

            data.AddRange(Encoding.ASCII.GetBytes(message.PadLeft(8, ' ')));
            data.Add(0x04);

            // XOR of byte values stays within 0 to 255, so the cast keeps the whole checksum.
            var xor = data.Aggregate(0, (current, c) => current ^ c);
            data.Add((byte) xor);
            
            _serialPort.Send(data.ToArray());
        }

        /// <summary>
        /// Frame layout: header with a little-endian length, text fields, three characters per text
        /// byte, three zero bytes, a 16-bit sum checksum and a terminator.
        /// </summary>
        private void SendToLedSynergyLumin(string message)
        {
            message = message.PadLeft(10, ' ');

            var data = new List<byte>
            {
                0xA5, 0x68, 0x32, 0x01, // domain
                0x7B, // to
                0x01, // from
            };
            // Each character takes three bytes plus ten fixed bytes; a ten-character padded
            // message gives 10 + 30 = 40. Longer messages aren't cut, so the length grows with
            // them.
            var messageLength = (ushort)(10 + (message.Length * 3));
            var payloadLengthBytes = ToBytesLittleEndian(messageLength);

            data.AddRange(payloadLengthBytes);
            data.AddRange(new byte[] { 0x00, 0x00 }); // rest of header
            data.Add(0x02); // service
            data.Add(0x00); // row to write
            data.Add(0x00); // column to write
            data.Add(0x00);
            data.Add(0x24); // attributes to write - auto width, flashing off, transition on none, 12 auto repeats of the message
            data.Add(0x00); // Concat 0=Normal, 1=Runon Old, 2=Runon New
            data.Add(0x03); // DeviceText
            // Message here, each char is 0x30 0x00 CHAR
            foreach (var c in Encoding.ASCII.GetBytes(message))
            {
                data.AddRange(new byte[] { 0x30, 0x00, c });
            }
            data.AddRange(new byte[] { 0x00, 0x00, 0x00 }); // CRC Checksum - always two bytes but third must be 0 too

            // The checksum covers every byte so far except the first, including the three zero
            // bytes just added.
            data.AddRange(CalculateLuminChecksum(data));
            data.Add(0xAE); // terminator
            _serialPort.Send(data.ToArray());
        }

        /// <summary>
        /// Font byte placed into Sigma frames; set by ParseSettings from the "Font" entry.
        /// </summary>
        public char SigmaFont { get; set; }

        private void SendToSigma3000Display(string message)
        {
            // A blank or null message is sent as one space so the frame always carries some text.
            var text = string.IsNullOrWhiteSpace(message) ? " " : message;
            var font = (byte)SigmaFont;
            var data1 =
                new byte[]
                {0x01,0x5A, 0x30, (byte)(48 + DisplayId),               // To
                    0x02,0x41,0x0F,0x45,0x54, 0x41, 0x41, 0x06,         // Attributes
                    0x0A, 0x49,0x30,                                    // Graphics
                    0x0A, 0x4F,0x30,                                    // Graphics
                    0x1A, font,                                         // Font
                    0x1E,0x32                                           // Data
                }.Concat(Encoding.ASCII.GetBytes(text)).Concat(new byte[]{ 0x04 });                 // End

            var data = data1.ToArray();
            // The TCP model reconnects inline when the socket has dropped, then writes the frame;
            // a failure publishes "errored" and keeps the message as LastError.
            if (Model == SingleLineDisplayModel.StByronSigma3000TNO)
            {
                try
                {
                    if (!_tcpClient.Connected)
                    {
                        _tcpClient.SafeDispose();
                        _tcpClient = new TcpClient { SendTimeout = 2000, ReceiveTimeout = 2000 };
                        _tcpClient.Connect(new IPEndPoint(IPAddress.Parse(ConnectionDetails),4444));
                        _stateChanged.OnNext("connected");
                    }
                    _tcpClient.GetStream().Write(data, 0, data.Length);
                    // After an error, the first successful write clears the error and publishes
                    // "connected" again.
                    if (!string.IsNullOrWhiteSpace(_lastTcpError))
                    {
                        _lastTcpError = null;
                        _stateChanged.OnNext("connected");
                    }
                }
                catch (Exception ex)
                {
                    _stateChanged.OnNext("errored");
                    _lastTcpError = ex.Message;
                }
            }
            else
            {
                _serialPort.Send(data);
            }
            
        }

        /// <summary>
        /// Rewrites known texts into the display's character layout, right-aligns the result in
        /// exactly 12 characters, wraps it in fixed framing and stores it for the once-a-second
        /// resend.
        /// </summary>
        private void SendToAlgeDisplay(string message, bool lastLap, bool finished)
        {
            // message needs to be from right to left, so 0'01.0 00.0'
            // send last lap as lAP.L
            // send race finished as E and

            string algeMessage;
            var uppercaseMessage = message.ToUpper();
            if (uppercaseMessage == "RACE END")
            {
                algeMessage = "E ND";
            }
            else if (uppercaseMessage == "LAST LAP")
            {
                algeMessage = "L  L AP";
            }
            else if (uppercaseMessage.EndsWith("LAP") || uppercaseMessage.EndsWith("LAPS"))
            {
                // Drops " LAP" or " LAPS" and appends "L", then inserts spaces two from the end:
                // "12 LAPS" becomes "12L" then "1 2L"; "123 LAPS" becomes "12 3L"; "1 LAP" stays
                // "1L". The second insert needs more than five characters.
                var sb = new StringBuilder(message.Substring(0, message.Length - (uppercaseMessage.EndsWith("LAPS") ? 5 : 4)) + "L");
                if (sb.Length > 2)
                {
                    sb = sb.Insert(sb.Length - 2, " ");
                }
                if (sb.Length > 5)
                {
                    sb = sb.Insert(sb.Length - 2, " ");
                }
                algeMessage = sb.ToString();
            }
            else
            {
                algeMessage = message;
            }

            // Short text is padded on the left and long text keeps only its first 12 characters,
            // so the frame is always 4 + 12 + 5 = 21 bytes.
            var encMsg = Encoding.ASCII.GetBytes(algeMessage.PadLeft(12, ' ').Substring(0, 12));

            var data = new byte[] { 0x30, 0x30, 0x31, 0x2e }
                .Concat(encMsg)
                .Concat(new byte[]{ 0x2e, 0x30, 0x20, 0x20, 0x0d })
                .ToArray();

            // Storing and sending under the lock keeps the resend timer from sending an older
            // frame in between.
            lock (_algeLock)
            {
                _lastAlgeMessage = data;
                _serialPort.Send(data);
            }
        }

        /// <summary>
        /// Builds a header and a payload carrying the current local date and time and the text,
        /// patches the payload length in, appends two 16-bit verifications and prefixes the sync
        /// bytes and total length.
        /// </summary>
        private void SendToE2000Display(string message)
        {
            // message between 1 and 7 characters
            message = message.PadLeft(7, ' ');
            // seq is local, so every frame carries 0 in the header.
            byte seq = 0;
            var now = DateTime.Now;
            var header = new byte[] { 0x41, (byte) DisplayId, seq++, 0x00, 0x00, 0x00, 0x00, 0x00 };

            var payload = new List<byte>
            {
                0x61, 0x00,
                0x4C, 0x41, 0x50, 0x43, 0x54, 0x52, 0x00, 0x00, 0x00, 0x00, // pad to 12
                (byte) now.Second, (byte) now.Minute, (byte) now.Hour, (byte) now.Day, (byte) now.Month,
                (byte) (now.Year - 2000), // Format time
                0xEF,
                0xF1, 0x01, 0xF1, // start track light (1=on or for chime effects 1=alert, 2=start, 3=reset)
                0xF2, 0x09, 0xF2, // clear
                0xFA, 0x01, 0xFA, // brightness
            };
            payload.AddRange(Encoding.ASCII.GetBytes(message));
            // Stop sequence
            payload.Add(0xEF);
            // Counts the payload as built so far plus one; the same value, plus 9, is written as
            // the outer length.
            var payloadLength = payload.Count + 1;

            // build length from payload length
            var payloadLengthBytes = ToBytesLittleEndian((ushort)payloadLength).ToArray();
            // write length into the reserved bytes of the payload and add checksum after payload
            payload[10] = payloadLengthBytes[0];
            payload[11] = payloadLengthBytes[1];
            // The inner verification skips the first payload byte; the outer one below covers the
            // header and the whole payload including the inner value.
            payload.AddRange(ToBytesLittleEndian(GetE2000Verification(payload.Skip(1))));

            var fullHeader = header.Concat(payload).ToArray();
            var fullChecksum = ToBytesLittleEndian(GetE2000Verification(fullHeader)).ToArray();
            var finalData = E2000Sync
                .Concat(ToBytesLittleEndian((ushort)(payloadLength + 9)))
                .Concat(fullHeader)
                .Concat(fullChecksum)
                .ToArray();

            _serialPort.Send(finalData);

            // Wait for acknowledgement of previously sent message
            Thread.Sleep(100);
            // The pause and blocking Read run on the caller's thread, often the scheduler loop, so
            // they hold up every other queued update. When the reply ends in 0xFA, a fixed setup
            // frame follows.
            var resp = _serialPort.Read();
            if (resp.Length > 0 && resp.Last() == 0xFA)
            {
                // send header requesting to setup screen, WRL active, start track light on
                _serialPort.Send(new byte[] { 0x24, 0x57, 0x52, 0x4C, 0x3E, 0x09, 0x00, 0x41, 0x01, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x7A, 0x42, 0xFF });
                Thread.Sleep(100);
            }
        }
        /// <summary>
        /// Sums the byte values as int, inverts the bits and keeps the low 16: bytes 0x01, 0x02 sum
        /// to 3, ~3 gives 0xFFFFFFFC, which becomes 0xFFFC.
        /// </summary>
        private ushort GetE2000Verification(IEnumerable<byte> data)
        {
            return (ushort)~data.Sum(x => (int)x);
        }

        /// <summary>
        /// 16-bit sum of every byte after the first; ushort addition wraps past 0xFFFF.
        /// </summary>
        private static IEnumerable<byte> CalculateLuminChecksum(List<byte> data)
        {
            ushort checksum = 0;
            for (var i = 1; i < data.Count; i++)
            {
                checksum += data[i];
            }

            return ToBytesLittleEndian(checksum);
        }

        /// <summary>
        /// Low byte first: 0x1234 gives 0x34 then 0x12.
        /// </summary>
        private static IEnumerable<byte> ToBytesLittleEndian(ushort len)
        {
            var payloadLength = new byte[] { 0x00, 0x00 };
            payloadLength[0] = (byte)(len & 0xFF);
            payloadLength[1] = (byte)((len >> 8) & 0xFF);
            return payloadLength;
        }

        /// <summary>
        /// Maps Luminicity 1 to 3 to its own byte; any other value gets the same byte as 2.
        /// </summary>
        private byte BuildLuminicityHexValue()
        {
            switch (Luminicity)
            {
                case 1:
                    return 0x31; //'1'
                case 2:
                    return 0x32; //'2'
                case 3:
                    return 0x33; //'3'
                default:
                    return 0x32;
            }
        }

        /// <summary>
        /// Runs a fixed demo on the thread pool: countdowns, lap counts, last lap and race end,
        /// each held for delay. _testRunning silences the clock and the resend timer meanwhile but
        /// not race updates.
        /// </summary>
        public Task Test(TimeSpan delay)
        {
            return Task.Run(() =>
            {
                _testRunning = true;
                try
                {
                    // Five steps give "23:59:59" down to "23:59:55"; the next loop gives
                    // "1:00:02", "1:00:01", "1:00:00", "59:59", "59:58", "59:57"; the third gives
                    // "0:05" to "0:01" and then "0".
                    var timeSpan = new TimeSpan(0, 23, 59, 59);
                    for (var i = 0; i < 5; i++)
                    {
                        this.SendMessage(FormatTime(timeSpan), false, false);
                        Thread.Sleep(delay);
                        timeSpan = timeSpan.Subtract(TimeSpan.FromSeconds(1));
                    }
                    this.SendMessage("", false, false);
                    timeSpan = new TimeSpan(0, 1, 0, 2);
                    for (var i = 0; i <= 5; i++)
                    {
                        this.SendMessage(FormatTime(timeSpan), false, false);
                        Thread.Sleep(delay);
                        timeSpan = timeSpan.Subtract(TimeSpan.FromSeconds(1));
                    }
                    this.SendMessage("", false, false);
                    timeSpan = new TimeSpan(0, 0, 0, 5);
                    for (var i = 0; i <= 5; i++)
                    {
                        this.SendMessage(FormatTime(timeSpan), false, false);
                        Thread.Sleep(delay);
                        timeSpan = timeSpan.Subtract(TimeSpan.FromSeconds(1));
                    }
                    this.SendMessage("", false, false);

                    // First pass sends "999 LAPS" down to "990 LAPS"; the second starts at 9 and
                    // ends with "1 LAP" and "0 LAPS".
                    var laps = 999;
                    for (var i = 0; i < 2; i++)
                    {
                        for (var j = 0; j < 10; j++)
                        {
                            this.SendMessage(FormatLaps(laps), false, false);
                            Thread.Sleep(delay);
                            laps--;
                        }
                        laps = 9;
                    }

                    this.SendMessage("LAST LAP", true, false);
                    Thread.Sleep(delay);
                    this.SendMessage("RACE END", false, true);
                    Thread.Sleep(delay);
                    this.SendMessage("", false, false);
                }
                catch (Exception)
                { }
                finally
                {
                    // Always reset, even after an exception, so clock ticks and resends resume.
                    _testRunning = false;
                }
            });
        }

        /// <summary>
        /// Drops leading zero units: 1h 0m 2s gives "1:00:02", 59m 59s gives "59:59", 5s gives
        /// "0:05", zero gives "0".
        /// </summary>
        private string FormatTime(TimeSpan time)
        {
            if (time.Hours > 0)
            {
                return string.Format("{0}:{1:D2}:{2:D2}", time.Hours, time.Minutes, time.Seconds);
            }
            if (time.Minutes > 0)
            {
                return string.Format("{0}:{1:D2}", time.Minutes, time.Seconds);
            }
            if (time.Seconds > 0)
            {
                return string.Format("0:{0:D2}", time.Seconds);
            }
            return "0";
        }

        private string FormatLaps(long laps)
        {
            // Negatives show as "0 LAPS"; only exactly 1 drops the "S".
            var actualLaps = Math.Max(laps, 0);
            return string.Format("{0} LAP{1}", actualLaps, actualLaps == 1 ? string.Empty : "S");
        }

        /// <summary>
        /// BehaviorSubject.Value throws once the subject has been disposed or has errored; null is
        /// returned instead so Dispose can still run.
        /// </summary>
        private string CurrentState
        {
            get
            {
                try
                {
                    return _stateChanged.Value;
                }
                catch (Exception)
                {

                    return null;
                }
            }
        }
        public void Dispose()
        {
            // Blanks the display only while enabled and in the "connected" state, before the port
            // is disposed below.
            if (Enabled && CurrentState == "connected")
            {
                SendMessage("", false, false);
            }
            // Ends the serial state relay set up in the constructor.
            foreach (var disposable in _disposables)
            {
                disposable.SafeDispose();
            }
            _durationChangedSubscription.SafeDispose();
            _sessionChangedSubscription.SafeDispose();
            _currentTimeSubscription.SafeDispose();
            _serialPort.SafeDispose();
        }
    }
}
