/*
 * Carries the TranX base class over an ISerialPort. Open opens the named port and, once it reports
 * open, starts one background read loop that feeds each read to OnReceived and refreshes the
 * connection state from IsOpen. Close stops that loop by clearing _reading before closing the
 * port, and Dispose disconnects through the base before disposing the port.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure.Logging;

namespace RaceManagement.Timing.Engine.Interface.MyLaps.Tranx2
{
    /// <summary>
    /// TranX decoder on a serial port; the connection details name the port (e.g. COM3).
    /// </summary>
    public class Tranx2SerialDecoderProxy : Tranx2DecoderProxyBase
    {
        private readonly ISerialPort _serialPort;
        private readonly string _portName;
        private bool _reading;

        public Tranx2SerialDecoderProxy(ILogger logger, ISerialPort serialPort, string connectionDetails)
            : base(logger)
        {
            _serialPort = serialPort;
            _portName = connectionDetails;
        }

        protected override string Address => _portName;

        protected override bool Open()
        {
            _serialPort.Open(_portName);
            // _reading keeps a second Connect from starting another loop while one is still
            // running.
            if (_serialPort.IsOpen && !_reading)
            {
                _reading = true;
                Task.Run(ReadLoop);
            }

            return _serialPort.IsOpen;
        }

        private void ReadLoop()
        {
            while (_reading)
            {
                // Timeouts from Read are swallowed, so the loop keeps polling until Close clears
                // _reading.
                try
                {
                    var data = _serialPort.Read();
                    OnReceived(data, data.Length);
                    SetConnected(_serialPort.IsOpen);
                }
                catch (TimeoutException)
                {
                }
            }
        }

        protected override void Close()
        {
            _reading = false;
            _serialPort.Close();
        }

        protected override void Write(byte[] data)
        {
            _serialPort.Send(data, 0, data.Length);
        }

        public override void Dispose()
        {
            base.Dispose();
            _serialPort.Dispose();
        }
    }
}
