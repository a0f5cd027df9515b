/*
 * Wraps a System.IO.Ports serial port so callers can write and read without opening it themselves.
 * Open stores the port name, baud rate and read timeout; Send and Read reopen from those stored
 * settings whenever the port is missing or closed. Every outcome is reported through State
 * ("disconnected", "connected" or "errored"), LastError and the StateChanged stream. Open failures
 * are logged once per run of failures, so a retry loop against an absent device does not flood the
 * log.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reactive;
using System.Reactive.Subjects;
using System.Text;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;

namespace ObriNoService.Displays
{
    public class SerialPortWrapper : ISerialPort
    {
        private readonly ILogger _logger;
        private SerialPort _port;
        private string _portNumber;
        /// <summary>
        /// Set after the first logged open failure and cleared by a successful open, so only the
        /// first failure in a run is logged.
        /// </summary>
        private bool _connectionErrorLogged;
        private string _state;
        private int _baudRate;
        private int _readTimeout;
        /// <summary>
        /// Plays the same once-per-run role for Read's "unable to open port" warning.
        /// </summary>
        private bool _openErrorLogged;
        private readonly Subject<string> _stateChanged = new Subject<string>();
        private readonly object _lock = new object();

        public SerialPortWrapper(ILogger logger)
        {
            _logger = logger;
            // _state starts as null, so this assignment pushes "disconnected" to the subject; a
            // plain Subject does not replay it to later subscribers.
            State = "disconnected";
        }

        /// <summary>
        /// Stores the settings before opening so that later reopens from Send or Read use them; the
        /// defaults give 9600 baud and a 2000 ms read timeout.
        /// </summary>
        public void Open(string portNumber, int baud = 9600, int readTimeout = 2000)
        {
            _portNumber = portNumber;
            _baudRate = baud;
            _readTimeout = readTimeout;
            Open();
        }

        public string State
        {
            get { return _state; }
            set
            {
                // Only real transitions are published, so repeated successful sends do not flood
                // subscribers with "connected".
                if (_state != value)
                {
                    _state = value;
                    _stateChanged.OnNext(value);
                }
            }
        }

        public IObservable<string> StateChanged
        {
            get { return _stateChanged; }
        }

        public string LastError { get; private set; }

        private void Open()
        {
            lock (_lock)
            {
                // Reuses an already open port with the same name; otherwise any previous port is
                // disposed and a fresh one is built.
                if (_port != null && _port.IsOpen && _port.PortName == _portNumber)
                {
                    return;
                }

                try
                {
                    if (string.IsNullOrWhiteSpace(_portNumber))
                    {
                        throw new Exception("Serial port has not been set");
                    }

                    if (_port != null)
                    {
                        try
                        {
                            _port.Dispose();
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(string.Format("{0} - dispose failed.", _port), ex);
                        }
                    }

                    // Fixed framing of no parity, 8 data bits and one stop bit, with ASCII used
                    // for string writes.
                    _port = new SerialPort(_portNumber, _baudRate, Parity.None, 8, StopBits.One)
                    {
                        Encoding = Encoding.ASCII,
                        ReadTimeout = _readTimeout
                    };
                    _port.Open();
                    _logger.Info(() => string.Format("{0} Opened", _port));
                    LastError = null;
                    State = "connected";
                    _connectionErrorLogged = false;
                }
                catch (Exception ex)
                {
                    if (!_connectionErrorLogged)
                    {
                        _logger.Error(string.Format("{0} - open failed.  Retrying....", _port), ex);
                        _connectionErrorLogged = true;
                    }
                    LastError = ex.Message;
                    State = "errored";
                }
            }
        }

        public void Close()
        {
            try
            {
                // Only an IOException from closing is caught; State still ends as "disconnected"
                // after that path.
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
            LastError = null;
            State = "disconnected";
        }

        public bool Send(byte[] data)
        {
            try
            {
                // Open catches its own exceptions, so the second check is what detects a failed
                // open and returns false.
                if (_port == null || !_port.IsOpen)
                {
                    Open();
                }
                if (_port == null || !_port.IsOpen)
                {
                    return false;
                }

                _port.Write(data, 0, data.Length);
                LastError = null;
                State = "connected";
                // Each byte is shown as two-digit hex, e.g. 10 becomes "A" and then "0A".
                _logger.Debug(() => string.Format("{0} Sent [{1}]", _port,
                    string.Join(" ", data.Select(x => x.ToString("X").PadLeft(2, '0')))));
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("{0} Send failed", _port), ex);
                LastError = ex.Message;
                State = "errored";
            }
            // The result only reports whether the port could be opened; a failed write is seen
            // through State and LastError instead.
            return true;
        }

        public bool Send(string message)
        {
            if (_port == null || !_port.IsOpen)
            {
                Open();
            }
            if (_port == null || !_port.IsOpen)
            {
                return false;
            }

            try
            {
                _port.Write(message);
                LastError = null;
                State = "connected";
                _logger.Debug(() => string.Format("{0} Sent [{1}]", _port, message));
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("{0} Send failed", _port), ex);
                LastError = ex.Message;
                State = "errored";
            }
            return true;
        }

        public byte[] Read()
        {
            if (_port == null || !_port.IsOpen)
            {
                Open();
            }
            if (_port == null || !_port.IsOpen)
            {
                // Warns only on the first failed open in a run; _openErrorLogged is reset once the
                // port opens.
                if (!_openErrorLogged)
                {
                    _logger.Warn(string.Format("Unable to read from port {0}, unable to open port", _port));
                }
                _openErrorLogged = true;
                return new byte[0];
            }

            _openErrorLogged = false;
            try
            {
                var buffer = new byte[256];
                // Reads up to 256 bytes; only the count actually read is returned, so reading 3
                // bytes yields a 3-element array.
                var read = _port.Read(buffer, 0, buffer.Length);
                _logger.Debug(() => string.Format("{0} Read [{1}]", _port,
                    string.Join(" ", buffer.Take(read).Select(x => x.ToString("X").PadLeft(2, '0')))));
                return buffer.Take(read).ToArray();
            }
            catch (TimeoutException)
            {
                _logger.Debug(string.Format("{0} Read timed out", _port));
                // Timeouts are rethrown so callers can tell "no data yet" apart from other
                // failures, which return an empty array.
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("{0} Read failed", _port), ex);
            }
            return new byte[0];
        }

        public void Dispose()
        {
            if (_port != null)
            {
                if (_port.IsOpen)
                {
                    _port.Close();
                }
                _port.SafeDispose();
                // Clearing the field makes a later Send or Read build and open a new port.
                _port = null;
            }
        }
    }
}
