/*
 * Resolves the host name, MAC address and IPv4 address for an IP address, and lists the valid
 * local IP addresses.
 */
using System.Collections.Generic;
using System.Net;

namespace ObriNo.Web.Private.Core.Services
{
    public interface IDnsClient
    {
        string GetHostname(IPAddress address);

        string GetMacAddress(IPAddress address);

        IPAddress GetIpV4Address(IPAddress ipAddress);

        IReadOnlyCollection<string> ValidLocalIpAddresses { get; }
    }
}
