/*
 * Wraps a System.IO.Ports.SerialPort behind ISerialPort, publishing a text state of
 * "disconnected", "connected" or "errored" through an Rx subject. The public Open stores port
 * name, baud rate, data bits and stop bits, and the private Open builds a new port from those
 * fields, so Send and Read can reopen it on demand. An open failure is logged only once until a
 * later open succeeds. Send and Read catch most exceptions, log them and report through State and
 * LastErrorMessage rather than throwing; read timeouts are the exception and propagate.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using System.IO;
using System.IO.Ports;

namespace RaceManagement.Timing.Engine.Interface
{
    public class SerialPortWrapper : ISerialPort
    {
        private readonly ILogger _logger;
        /// <summary>
        /// Plain Subject, not a BehaviorSubject: subscribers see only changes made after they
        /// subscribe, so the "disconnected" set in the constructor reaches no one.
        /// </summary>
        private readonly Subject<string> _stateChanged = new Subject<string>();
        private SerialPort _port;
        private string _portNumber;
        /// <summary>
        /// Suppresses repeated error logs while reopening keeps failing; only a successful open
        /// clears it.
        /// </summary>
        private bool _connectionErrorLogged;
        private string _state;

        /// <summary>
        /// Settings remembered from the public Open so that every later reopen rebuilds the port
        /// the same way.
        /// </summary>
        private int _baudRate;
        private int _dataBits;
        private StopBits _stopBits;

        public SerialPortWrapper(ILogger logger)
        {
            _logger = logger;
            State = "disconnected";
        }

        /// <summary>
        /// Stores the settings before opening so reconnects reuse them; defaults give 9600 baud, 8
        /// data bits and one stop bit, with no parity always.
        /// </summary>
        public void Open(string portNumber, int baudRate = 9600, int dataBits = 8, StopBits stopBits = StopBits.One)
        {
            _portNumber = portNumber;
            _baudRate = baudRate;
            _dataBits = dataBits;
            _stopBits = stopBits;
            Open();
        }

        public bool IsOpen
        {
            get { return _port != null && _port.IsOpen; }
        }

        /// <summary>
        /// Each assignment publishes to StateChanged even when the value is unchanged, so every
        /// successful send emits "connected" again.
        /// </summary>
        public string State
        {
            get { return _state; }
            set
            {
                _state = value;
                _stateChanged.OnNext(value);
            }
        }

        protected string LastErrorMessage { get; set; }

        public IObservable<string> StateChanged
        {
            get { return _stateChanged; }
        }

        /// <summary>
        /// Creates a new SerialPort on every call with ASCII encoding and 5000 ms read and write
        /// timeouts. Success sets "connected" and resets the log flag; an exception, or a port that
        /// reports not open, leaves the state "errored".
        /// </summary>
        private void Open()
        {
            try
            {
                _port = new SerialPort(_portNumber, _baudRate, Parity.None, _dataBits, _stopBits)
                    {
                        Encoding = Encoding.ASCII,
                        ReadTimeout = 5000,
                        WriteTimeout = 5000
                    };

                _port.Open();
                if (_port.IsOpen)
                {
                    _logger.Info(() => string.Format("{0} Opened", _port));
                    State = "connected";
                    _connectionErrorLogged = false;
                    return;
                }
            }
            catch (Exception ex)
            {
                // Only the first failure in a run is logged and stored in LastErrorMessage; later
                // failures just set "errored".
                if (!_connectionErrorLogged)
                {
                    _logger.Error(string.Format("{0} - open failed.  Retrying....", _port), ex);
                    _connectionErrorLogged = true;
                    LastErrorMessage = ex.Message;
                }
            }
            State = "errored";
        }

        /// <summary>
        /// Closes only an open port; an IOException is logged and swallowed, and the state becomes
        /// "disconnected" either way. A later Send or Read reopens through the private Open.
        /// </summary>
        public void Close()
        {
            try
            {
                if (_port != null && _port.IsOpen)
                {
                    _port.Close();
                    _logger.Info(() => string.Format("{0} Closed", _port));
                }
            }
            catch (IOException ex)
            {
                _logger.Error(string.Format("{0} Close failed", _port), ex);
            }

            State = "disconnected";
        }

        /// <summary>
        /// Reopens a closed port first and returns false only if it is still not open. A failed
        /// write is logged and sets "errored" and LastErrorMessage, yet true is returned, so the
        /// outcome shows only in State.
        /// </summary>
        public bool Send(byte[] data, int offset, int length)
        {
            if (_port == null || !_port.IsOpen)
            {
                Open();
            }

            if (!_port.IsOpen)
            {
                return false;
            }

            try
            {
                _port.Write(data, offset, length);
                //hack - set connection state so that GUI works
                State = "connected";
                // Each byte is printed as two uppercase hex digits, e.g. 10 becomes "0A", across
                // the whole data array.
                _logger.Debug(() => string.Format("{0} Sent [{1}]", _port, string.Join(" ", data.Select(x => x.ToString("X").PadLeft(2, '0')))));
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("{0} Send failed", _port), ex);
                State = "errored";
                LastErrorMessage = ex.Message;
            }

            return true;
        }

        /// <summary>
        /// Same reopen, write and state handling as the byte overload; the string goes out through
        /// the port's ASCII encoding.
        /// </summary>
        public bool Send(string message)
        {
            if (_port == null || !_port.IsOpen)
            {
                Open();
            }

            if (!_port.IsOpen)
            {
                return false;
            }

            try
            {
                _port.Write(message);
                //hack - set connection state so that GUI works
                State = "connected";
                _logger.Debug(() => string.Format("{0} Sent [{1}]", _port, message));
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("{0} Send failed", _port), ex);
                State = "errored";
                LastErrorMessage = ex.Message;
            }

            return true;
        }

        /// <summary>
        /// Reads up to 256 bytes, waiting at most the 5000 ms ReadTimeout, and returns only the
        /// bytes actually read. An empty array means the port could not be opened or a non-timeout
        /// error occurred.
        /// </summary>
        public byte[] Read()
        {
            byte[] buffer;
            if (_port == null || !_port.IsOpen)
            {
                Open();
            }

            if (!_port.IsOpen)
            {
                return new byte[0];
            }

            try
            {
                buffer = new byte[256];
                var read = _port.Read(buffer, 0, buffer.Length);
                _logger.Debug(() => string.Format("{0} Read [{1}]",
                    _port, string.Join(" ", buffer.Take(read).Select(x => x.ToString("X").PadLeft(2, '0')))));
                return buffer.Take(read).ToArray();
            }
            catch (TimeoutException)
            {
                // A timeout reaches the caller as an exception, while every other error ends in an
                // empty array; this catch must stay before the general one.
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("{0} Read failed", _port), ex);
            }

            return new byte[0];
        }

        /// <summary>
        /// Closes and disposes the port and drops the reference; State is left as it was and the
        /// subject is not completed, so a later Send or Read would build a fresh port from the
        /// stored settings.
        /// </summary>
        public void Dispose()
        {
            if (_port != null)
            {
                if (_port.IsOpen)
                {
                    _port.Close();
                }

                _port.SafeDispose();
                _port = null;
            }
        }
    }
}
