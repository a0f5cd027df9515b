// Decoder stand-in: a P3 TCP decoder. It answers the time, version, session and resend requests the
// timing engine's Tranx3 proxy sends, reports status every few seconds and sends each passing it is
// given. Passings given while no client is connected are sent when one connects.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace DecoderSimulator
{
    public class DecoderServer : IDisposable
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly object _lock = new object();
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private readonly List<(uint Number, byte[] Record, int Transponder, ulong Time)> _passings = new List<(uint, byte[], int, ulong)>();
        private readonly List<byte[]> _undelivered = new List<byte[]>();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private Timer _statusTimer;

        public DecoderServer(IPAddress address, int port)
        {
            _listener = new TcpListener(address, port);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public event Action<string> Log;

        public void Start()
        {
            _listener.Start();
            Task.Run(AcceptLoop);
            _statusTimer = new Timer(_ => Broadcast(StatusRecord()), null, 5000, 5000);
        }

        /// <summary>
        /// Sends one passing of the transponder at the given UTC time and returns its passing number.
        /// </summary>
        public uint SendPassing(int transponder, DateTime utcTime)
        {
            byte[] record;
            uint number;
            lock (_lock)
            {
                number = (uint)_passings.Count + 1;
                var time = ToMicroseconds(utcTime);
                record = PassingRecord(number, transponder, time, false);
                _passings.Add((number, record, transponder, time));
                if (_clients.Count == 0)
                {
                    _undelivered.Add(record);
                    Log?.Invoke($"passing {number}: tx {transponder} at {utcTime:HH:mm:ss.fff} (held until a client connects)");
                    return number;
                }
            }

            Broadcast(record);
            Log?.Invoke($"passing {number}: tx {transponder} at {utcTime:HH:mm:ss.fff}");
            return number;
        }

        public static ulong ToMicroseconds(DateTime utcTime) => (ulong)((utcTime - Epoch).Ticks / 10);

        private static byte[] PassingRecord(uint number, int transponder, ulong time, bool resend)
        {
            return P3Record.Build(P3Record.Passing, new[]
            {
                P3Record.Field(0x01, P3Record.U32(number)),
                P3Record.Field(0x03, P3Record.U32((uint)transponder)),
                P3Record.Field(0x04, P3Record.U64(time)),
                P3Record.Field(0x10, P3Record.U64(time)),
                P3Record.Field(0x05, P3Record.U16(120)),
                P3Record.Field(0x06, P3Record.U16(40)),
                P3Record.Field(0x08, P3Record.U16((ushort)(0x08 | (resend ? 0x02 : 0x00)))),
            });
        }

        private static byte[] StatusRecord()
        {
            return P3Record.Build(P3Record.Status, new[]
            {
                P3Record.Field(0x01, P3Record.U16(10)),
                P3Record.Field(0x06, P3Record.U8(0x03)),
                P3Record.Field(0x07, P3Record.U16(25)),
                P3Record.Field(0x0a, P3Record.U8(8)),
                P3Record.Field(0x0c, P3Record.U8(120)),
            });
        }

        private async Task AcceptLoop()
        {
            while (!_stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync(_stop.Token);
                }
                catch (Exception)
                {
                    return;
                }

                List<byte[]> pending;
                lock (_lock)
                {
                    _clients.Add(client);
                    pending = _undelivered.ToList();
                    _undelivered.Clear();
                }

                Log?.Invoke($"client connected from {client.Client.RemoteEndPoint}");
                _ = Task.Run(() => ClientLoop(client));
                foreach (var record in pending)
                {
                    Send(client, record);
                }
            }
        }

        private async Task ClientLoop(TcpClient client)
        {
            var buffer = new byte[4096];
            var frame = new List<byte>();
            try
            {
                var stream = client.GetStream();
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, _stop.Token)) > 0)
                {
                    for (var i = 0; i < read; i++)
                    {
                        if (buffer[i] == P3Record.Sor)
                        {
                            frame.Clear();
                        }

                        frame.Add(buffer[i]);
                        if (buffer[i] == P3Record.Eor && frame[0] == P3Record.Sor)
                        {
                            Answer(client, frame.ToArray());
                            frame.Clear();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            lock (_lock)
            {
                _clients.Remove(client);
            }

            client.Dispose();
            Log?.Invoke("client disconnected");
        }

        private void Answer(TcpClient client, byte[] frame)
        {
            var (recordType, fields) = P3Record.Read(frame);
            var now = ToMicroseconds(DateTime.UtcNow);
            switch (recordType)
            {
                case P3Record.GetTime:
                    Send(client, P3Record.Build(P3Record.GetTime, new[]
                    {
                        P3Record.Field(0x01, P3Record.U64(now)),
                        P3Record.Field(0x04, P3Record.U16(0x03)),
                        P3Record.Field(0x05, P3Record.U64(now)),
                    }));
                    break;
                case P3Record.Version:
                    Send(client, P3Record.Build(P3Record.Version, new[]
                    {
                        P3Record.Field(0x01, P3Record.U8(18)),
                        P3Record.Field(0x02, System.Text.Encoding.ASCII.GetBytes("Decoder simulator")),
                        P3Record.Field(0x03, System.Text.Encoding.ASCII.GetBytes("1.0")),
                        P3Record.Field(0x04, P3Record.U32((uint)(DateTime.UtcNow - Epoch).TotalSeconds)),
                        P3Record.Field(0x0a, P3Record.U16(1)),
                        P3Record.Field(0x0c, P3Record.U32(1)),
                    }));
                    break;
                case P3Record.Session:
                    // Passings are numbered from 1; with none stored the range is empty (1 to 0).
                    uint first = 1, last;
                    lock (_lock)
                    {
                        last = (uint)_passings.Count;
                    }

                    Send(client, P3Record.Build(P3Record.Session, new[]
                    {
                        P3Record.Field(0x03, P3Record.U32(first)),
                        P3Record.Field(0x04, P3Record.U32(last)),
                    }));
                    break;
                case P3Record.Resend:
                    var from = fields.TryGetValue(0x01, out var f) ? BitConverter.ToUInt32(f, 0) : 1u;
                    var to = fields.TryGetValue(0x02, out var t) ? BitConverter.ToUInt32(t, 0) : uint.MaxValue;
                    List<(uint Number, byte[] Record, int Transponder, ulong Time)> resend;
                    lock (_lock)
                    {
                        resend = _passings.Where(p => p.Number >= from && p.Number <= to).ToList();
                    }

                    Send(client, P3Record.Build(P3Record.Resend, new[]
                    {
                        P3Record.Field(0x01, P3Record.U32(from)),
                        P3Record.Field(0x02, P3Record.U32(to)),
                    }));
                    foreach (var p in resend)
                    {
                        Send(client, PassingRecord(p.Number, p.Transponder, p.Time, true));
                    }

                    Log?.Invoke($"resent passings {from} to {to}");
                    break;
            }
        }

        private void Broadcast(byte[] record)
        {
            List<TcpClient> clients;
            lock (_lock)
            {
                clients = _clients.ToList();
            }

            foreach (var client in clients)
            {
                Send(client, record);
            }
        }

        private void Send(TcpClient client, byte[] record)
        {
            try
            {
                lock (client)
                {
                    client.GetStream().Write(record, 0, record.Length);
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            _statusTimer?.Dispose();
            _listener.Stop();
            lock (_lock)
            {
                foreach (var client in _clients)
                {
                    client.Dispose();
                }

                _clients.Clear();
            }
        }
    }
}
