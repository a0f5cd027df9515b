using System;
using System.Net;
using System.Net.Sockets;
using ObriNoService.Contracts.Dto.Decoder;

namespace RaceManagement.Timing.Engine.Interface.Chronelec
{
    /// <summary>
    /// Chronelec decoder reached over UDP: commands go to the decoder's address and port, and its
    /// messages arrive on the local port.
    /// </summary>
    public class ChronelecDecoderUdpConnection : ChronelecDecoderConnectionBase
    {
        private readonly object _lock = new object();
        private readonly IPAddress _serverAddress;
        private readonly int _serverPort;
        private readonly int _localPort;
        private UdpClient _client;

        public ChronelecDecoderUdpConnection(ObriNo.Core.Infrastructure.Logging.ILogger logger, TimeSyncModeInfo timeSyncMode,
            IPAddress serverAddress, int serverPort, int localPort, bool disableAck)
            : base(logger, (TimeSyncMode)timeSyncMode, disableAck)
        {
            _serverAddress = serverAddress;
            _serverPort = serverPort;
            _localPort = localPort;
            Port = localPort.ToString();
        }

        public override string ConnectionType => "udp";

        public override string DecoderAddress => $"{_serverAddress}:{_serverPort}";

        /// <summary>
        /// Binds the local port once; true only when the socket was created by this call.
        /// </summary>
        protected override bool InternalConnect()
        {
            lock (_lock)
            {
                if (_client != null)
                {
                    return false;
                }

                _client = new UdpClient(_localPort);
                return true;
            }
        }

        protected override void Write(byte[] data)
        {
            var client = _client;
            client?.Send(data, data.Length, new IPEndPoint(_serverAddress, _serverPort));
        }

        /// <summary>
        /// Blocks until a datagram arrives. A closed connection ends the reader loop.
        /// </summary>
        protected override Tuple<int, byte[], bool> Read()
        {
            var client = _client;
            if (client == null)
            {
                throw new ObjectDisposedException(nameof(ChronelecDecoderUdpConnection));
            }

            var remote = new IPEndPoint(IPAddress.Any, 0);
            var data = client.Receive(ref remote);
            return Tuple.Create(data.Length, data, false);
        }

        public override void ForceClose()
        {
            lock (_lock)
            {
                _client?.Close();
                _client = null;
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            ForceClose();
        }
    }
}
