/*
 * Holds one found server as an immutable value: its address, host name, whether it is local, and
 * its version.
 */
using System.Net;

namespace ObriNo.Core.Infrastructure.ServiceDiscovery
{
    public struct DiscoveredServer
    {
        public DiscoveredServer(IPAddress ipAddress, string hostname, bool isLocal, string version)
        {
            IpAddress = ipAddress;
            HostName = hostname;
            IsLocal = isLocal;
            Version = version;
        }

        public IPAddress IpAddress { get; }

        public string HostName { get; }

        public bool IsLocal { get; }

        public string Version { get; }

        public override string ToString()
        {
            return $"{IpAddress}: {(IsLocal ? "local" : "")} {Version}";
        }
    }
}
