using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ObriNo.Web.Private.Core.Services
{
    /// <summary>
    /// Looks callers up through DNS, this machine's network interfaces and the ARP table.
    /// </summary>
    public class DnsClient : IDnsClient
    {
        private const string ArpTable = "/proc/net/arp";

        public string GetHostname(IPAddress address)
        {
            return Dns.GetHostEntry(address).HostName;
        }

        /// <summary>
        /// An address of this machine gives its interface's MAC; any other is read from the ARP
        /// table, so only neighbours on the local network are found. Unknown gives "".
        /// </summary>
        public string GetMacAddress(IPAddress address)
        {
            var own = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.Equals(address)));
            if (own != null)
            {
                return string.Join("-", own.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
            }

            // Lines after the header: IP address, HW type, Flags, HW address, Mask, Device.
            return File.Exists(ArpTable)
                ? File.ReadLines(ArpTable).Skip(1)
                    .Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                    .Where(f => f.Length > 3 && f[0] == address.ToString())
                    .Select(f => f[3].ToUpperInvariant().Replace(':', '-'))
                    .FirstOrDefault() ?? ""
                : "";
        }

        /// <summary>
        /// The first IPv4 address DNS gives for the address's host, or the address itself when
        /// there is none.
        /// </summary>
        public IPAddress GetIpV4Address(IPAddress ipAddress)
        {
            try
            {
                return Dns.GetHostEntry(ipAddress).AddressList.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? ipAddress;
            }
            catch (SocketException)
            {
                return ipAddress;
            }
        }

        /// <summary>
        /// Every address of this machine's interfaces, loopback included.
        /// </summary>
        public IReadOnlyCollection<string> ValidLocalIpAddresses => NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address.ToString())
            .ToList();
    }
}
