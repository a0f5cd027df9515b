/*
 * Declares lookups from an IP address to its host name, MAC address and IPv4 form, plus a
 * read-only set of valid local IP address strings.
 */
using System.Collections.Generic;
using System.Net;

namespace ObriNo.Web.Public.Core.Services;

public interface IDnsClient
{
    string GetHostname(IPAddress address);
    string GetMacAddress(IPAddress address);
    IPAddress GetIpV4Address(IPAddress ipAddress);
    IReadOnlyCollection<string> ValidLocalIpAddresses { get; }
}
