/*
 * Carries the TranX base class over a TcpClient to the given address and port. Open makes a new
 * client each time, connects synchronously and starts a read loop bound to that client, so the
 * loop of an earlier connection keeps its own client rather than reading _client. The loop hands
 * each chunk to OnReceived. It marks the decoder disconnected when the stream ends or a read
 * fails, including after Close disposes the client.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure.Logging;
using RaceManagement.Timing.Engine.Interface.Chronelec;

namespace RaceManagement.Timing.Engine.Interface.MyLaps.Tranx2
{
    /// <summary>
    /// TranX decoder over TCP (the decoder's port is usually 5100).
    /// </summary>
    public class Tranx2TcpDecoderProxy2 : Tranx2DecoderProxyBase
    {
        private readonly IPAddress _address;
        private readonly int _port;
        private readonly TimeSyncMode _timeSyncMode;
        private TcpClient _client;

        public Tranx2TcpDecoderProxy2(IPAddress address, int port, TimeSyncMode timeSyncMode)
            : base(Log4NetLogger.LoggerFor(typeof(Tranx2TcpDecoderProxy2)))
        {
            _address = address;
            _port = port;
            _timeSyncMode = timeSyncMode;
        }

        protected override string Address => $"{_address}:{_port}";

        protected override bool Open()
        {
            _client = new TcpClient();
            // Connect throws when the decoder refuses or cannot be reached; the base Connect
            // catches this and reports a ConnectionError.
            _client.Connect(_address, _port);
            var client = _client;
            Task.Run(() => ReadLoop(client));
            return client.Connected;
        }

        private void ReadLoop(TcpClient client)
        {
            var buffer = new byte[1024];
            try
            {
                var stream = client.GetStream();
                int read;
                // Read returns 0 once the decoder closes the connection, which ends the loop.
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    OnReceived(buffer, read);
                }
            }
            catch (Exception e)
            {
                Logger.Warn($"TranX decoder {Address} read failed", e);
            }

            SetConnected(false);
        }

        protected override void Close()
        {
            _client?.Dispose();
            _client = null;
        }

        protected override void Write(byte[] data)
        {
            _client?.GetStream().Write(data, 0, data.Length);
        }
    }
}
