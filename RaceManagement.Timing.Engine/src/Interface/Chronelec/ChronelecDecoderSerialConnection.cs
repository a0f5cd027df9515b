using System;
using ObriNoService.Contracts.Dto.Decoder;

namespace RaceManagement.Timing.Engine.Interface.Chronelec
{
    /// <summary>
    /// Chronelec decoder on a serial (COM) port, reached through ISerialPort.
    /// </summary>
    public class ChronelecDecoderSerialConnection : ChronelecDecoderConnectionBase
    {
        private readonly ISerialPort _serialPort;
        private readonly string _port;
        private bool _listening;

        public ChronelecDecoderSerialConnection(ObriNo.Core.Infrastructure.Logging.ILogger logger, ISerialPort serialPort,
            TimeSyncModeInfo timeSyncMode, string port, bool disableAck)
            : base(logger, (TimeSyncMode)timeSyncMode, disableAck)
        {
            _serialPort = serialPort;
            _port = port;
            Port = port;
        }

        public override string ConnectionType => "serial";

        public override string DecoderAddress => _port;

        /// <summary>
        /// Opens the port when it is closed; true only on the first call, which starts the reader.
        /// </summary>
        protected override bool InternalConnect()
        {
            if (!_serialPort.IsOpen)
            {
                _serialPort.Open(_port);
            }

            if (_listening)
            {
                return false;
            }

            _listening = true;
            return true;
        }

        protected override void Write(byte[] data)
        {
            _serialPort.Send(data, 0, data.Length);
        }

        /// <summary>
        /// The port reopens on demand when read. A read timeout is an empty read; a port that
        /// cannot be opened ends the read loop, so the base waits and reads again.
        /// </summary>
        protected override Tuple<int, byte[], bool> Read()
        {
            try
            {
                var data = _serialPort.Read();
                return Tuple.Create(data.Length, data, data.Length == 0 && !_serialPort.IsOpen);
            }
            catch (TimeoutException)
            {
                return Tuple.Create(0, new byte[0], false);
            }
        }

        public override void ForceClose()
        {
            _serialPort.Close();
        }

        public override void Dispose()
        {
            base.Dispose();
            _serialPort.Dispose();
        }
    }
}
