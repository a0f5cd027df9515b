using System;
using System.Net;
using ObriNo.Core.Infrastructure.ServiceDiscovery;

namespace ObriNoService.Client
{
    /// <summary>
    /// Finds the timing servers reachable on a local network.
    /// </summary>
    public interface IServiceDiscoveryClient
    {
        /// <summary>
        /// Pushes each server as it is found on the network of address and netMask, giving each
        /// address up to timeout to answer, then completes.
        /// </summary>
        IObservable<DiscoveredServer> Discover(IPAddress address, IPAddress netMask, int port, TimeSpan timeout);
    }
}
