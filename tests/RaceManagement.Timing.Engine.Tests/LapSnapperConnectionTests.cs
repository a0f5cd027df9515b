using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using RaceManagement.Timing.Engine.Interface.LapSnapper;
using Xunit;

namespace RaceManagement.Timing.Engine.Tests
{
    /// <summary>
    /// The Lap Snapper connection against a stand-in server on the decoder's port 9001.
    /// </summary>
    public class LapSnapperConnectionTests
    {
        /// <summary>
        /// A heartbeat whose body is not JSON is logged, and the status behind it is still read.
        /// </summary>
        [Theory]
        [InlineData("{}")]
        [InlineData("{\"counter\":")]
        public async Task Connect_ReadsTheServerStatus_ThatArrivesInOneReadBehindAHeartbeat(string heartbeatBody)
        {
            var listener = new TcpListener(IPAddress.Loopback, 9001);
            listener.Start();
            var done = new TaskCompletionSource<bool>();
            var server = Task.Run(async () =>
            {
                using var client = await listener.AcceptTcpClientAsync();
                var stream = client.GetStream();
                // the login, then the heartbeat and the status in a single write
                await stream.ReadAsync(new byte[4096], 0, 4096);
                var reply = Frame(6003, heartbeatBody).Concat(Frame(6001, "{\"decoderInfo\":{\"deviceID\":7}}")).ToArray();
                await stream.WriteAsync(reply, 0, reply.Length);
                await done.Task;
            });

            try
            {
                var log = new ConcurrentQueue<string>();
                using var connection = new LapSnapperConnection(IPAddress.Loopback, log.Enqueue);

                Assert.True(await connection.Connect());
                Assert.Equal("7", connection.ServerVersion.DeviceId);
                Assert.Equal(heartbeatBody != "{}", log.Any(l => l.StartsWith("Malformed message 6003")));
            }
            finally
            {
                done.SetResult(true);
                await server;
                listener.Stop();
            }
        }

        /// <summary>
        /// A 2-byte message id, a 4-byte body length, then the JSON body.
        /// </summary>
        private static byte[] Frame(short messageId, string json)
        {
            var body = Encoding.UTF8.GetBytes(json);
            return BitConverter.GetBytes(messageId).Concat(BitConverter.GetBytes(body.Length)).Concat(body).ToArray();
        }
    }
}
