using System;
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
        [Fact]
        public async Task Connect_ReadsTheServerStatus_ThatArrivesInOneReadBehindAHeartbeat()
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
                var reply = Frame(6003, "{}").Concat(Frame(6001, "{\"decoderInfo\":{\"deviceID\":7}}")).ToArray();
                await stream.WriteAsync(reply, 0, reply.Length);
                await done.Task;
            });

            try
            {
                using var connection = new LapSnapperConnection(IPAddress.Loopback, _ => { });

                Assert.True(await connection.Connect());
                Assert.Equal("7", connection.ServerVersion.DeviceId);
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
