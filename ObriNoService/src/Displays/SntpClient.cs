using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ObriNoService.Displays
{
    /// <summary>
    /// Asks SNTP time servers for the time (RFC 4330), trying each server in turn until one
    /// answers.
    /// </summary>
    public class SntpClient
    {
        private const int NtpPort = 123;
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);
        private static readonly DateTime NtpEpoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly string[] _servers;

        public SntpClient(string[] servers)
        {
            _servers = servers;
        }

        /// <summary>
        /// The UTC time a server sent, with the address that answered and its name. Throws when no
        /// server answers.
        /// </summary>
        public async Task<Tuple<DateTime, IPAddress, string>> BeginGetDate()
        {
            Exception lastError = null;
            foreach (var server in _servers)
            {
                try
                {
                    var address = (await Dns.GetHostAddressesAsync(server).ConfigureAwait(false))
                        .First(a => a.AddressFamily == AddressFamily.InterNetwork);

                    using (var udp = new UdpClient())
                    {
                        // LI = 0, version 3, mode 3 (client); the rest of the request stays zero.
                        var request = new byte[48];
                        request[0] = 0x1B;
                        await udp.SendAsync(request, request.Length, new IPEndPoint(address, NtpPort)).ConfigureAwait(false);

                        var receive = udp.ReceiveAsync();
                        if (await Task.WhenAny(receive, Task.Delay(Timeout)).ConfigureAwait(false) != receive)
                        {
                            throw new TimeoutException($"No answer from time server {server}");
                        }

                        return Tuple.Create(ReadTransmitTime(receive.Result.Buffer), address, server);
                    }
                }
                catch (Exception ex)
                {
                    lastError = ex;
                }
            }

            throw new Exception("No time server answered", lastError);
        }

        /// <summary>
        /// The transmit timestamp: seconds and a binary fraction since 1900, big-endian, at byte 40.
        /// </summary>
        private static DateTime ReadTransmitTime(byte[] reply)
        {
            ulong seconds = (ulong)reply[40] << 24 | (ulong)reply[41] << 16 | (ulong)reply[42] << 8 | reply[43];
            ulong fraction = (ulong)reply[44] << 24 | (ulong)reply[45] << 16 | (ulong)reply[46] << 8 | reply[47];
            var milliseconds = seconds * 1000 + fraction * 1000 / 0x100000000UL;
            return NtpEpoch.AddMilliseconds(milliseconds);
        }
    }
}
