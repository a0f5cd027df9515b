/*
 * Bundles a UdpClient with an IPEndPoint so both can be passed around as one state object.
 */
using System.Net;
using System.Net.Sockets;

namespace RaceManagement.Core.Infrastructure.PubSub
{
    public class UdpState
    {
        public IPEndPoint EndPoint { get; set; }
        public UdpClient Client { get; set; }
    }
}
