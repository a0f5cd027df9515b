/*
 * Finds timing servers on the local IPv4 subnet by trying a TimingServiceClient connection to each
 * address that shares the first three octets of the given local address. Discover streams each hit
 * as an observable from a background task. The public FindServers collects hits into a list and
 * feeds them to a Subject nobody listens to. Both run the same private scan, which repeats the
 * sweep the requested number of times, probes one sweep's addresses in parallel and completes the
 * observer after the last sweep.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Infrastructure.ServiceDiscovery;
using ObriNoService.Contracts.Command;

namespace ObriNoService.Client
{
    public class WebSocketDiscoveryClient : IServiceDiscoveryClient
    {
        private readonly ILogger _logger;
        public WebSocketDiscoveryClient(ILogger logger)
        {
            _logger = logger;
        }

        public IObservable<DiscoveredServer> Discover(IPAddress address, IPAddress netMask, int port, TimeSpan timeout)
        {
            return Observable.Create<DiscoveredServer>(o =>
                                                       {
#pragma warning disable 4014
                                                           // The scan is started with Task.Run and not awaited,
                                                           // and the subscription returns an empty disposable,
                                                           // so unsubscribing does not stop the sweep; exactly
                                                           // one sweep is run here.
                                                           Task.Run(() => FindServers(address, netMask, port, timeout, 1, o));
#pragma warning restore 4014
                                                           return System.Reactive.Disposables.Disposable.Empty;
                                                       });
        }

        public async Task<List<DiscoveredServer>> FindServers(IPAddress localAddress, IPAddress netMask, int port, TimeSpan timeout, int iterations)
        {
            // The throwaway Subject only fills the observer parameter, so results reach the caller
            // solely through the returned list.
            return await FindServers(localAddress, netMask, port, timeout, iterations, new Subject<DiscoveredServer>()).ConfigureAwait(false);
        }

        private async Task<List<DiscoveredServer>> FindServers(IPAddress localAddress, IPAddress netMask, int port, TimeSpan timeout, int iterations, IObserver<DiscoveredServer> observer)
        {
            List<DiscoveredServer> servers = new List<DiscoveredServer>();

            int iteration = 0;
            while (iteration < iterations)
            {
                _logger.Info($"Attempting to find timing servers for [{localAddress} {netMask} attempt: {iteration + 1}]");
                
                Stopwatch scanTime = Stopwatch.StartNew();

                try
                {
                    // Keeps the first three dotted parts of the address text, so a.b.c.d becomes
                    // a.b.c; this expects dotted IPv4 text, and netMask appears only in the log
                    // line.
                    string baseAddress = string.Join(".", localAddress.ToString().Split('.').Take(3));
                    // Range(0, 255) yields 0 through 254, so the sweep probes a.b.c.0 to a.b.c.254
                    // and never a.b.c.255.
                    IEnumerable<IPAddress> ips = Enumerable.Range(0, 255)
                                                           .Select(i => IPAddress.Parse($"{baseAddress}.{i}"))
                                                           .Distinct();

                    List<Task<(DiscoveredServer discoveredServer, bool success)>> tasks = new List<Task<(DiscoveredServer discoveredServer, bool success)>>();
                    
                    foreach (IPAddress ip in ips)
                    {
                        // Each address gets its own task and its own client, so up to 255
                        // connection attempts run at once, each given the timeout in whole
                        // milliseconds (2.5 s becomes 2500).
                        tasks.Add(Task.Run(async () =>
                                           {
                                               ITimingServiceClient client = null;
                                               try
                                               {
                                                   client = new TimingServiceClient(_logger, $"UI_Discovery");
                                                   if (await client.ConnectTo(ip.ToString(), (int)timeout.TotalMilliseconds).ConfigureAwait(false))
                                                   {
                                                       _logger.Info($"Connected to {ip}.");
                                                       _logger.Info($"Attempting to get server version for server {ip}");
                                                       // Stays UNKNOWN when the version call throws or
                                                       // reports no success, so the server is still listed.
                                                       string serverVersion = "UNKNOWN";
                                                       try
                                                       {
                                                           GetServerVersionArgs.Response result = await client.GetServerVersion().ConfigureAwait(false);
                                                           if (result.Success)
                                                               serverVersion = result.Version;
                                                       }
                                                       catch (Exception e)
                                                       {
                                                           _logger.Warn("Failed to get server version", e);
                                                       }

                                                       _logger.Info($"Attempting to get host name for server {ip}");
                                                       Tuple<string, List<IPAddress>> hostName = GetHostName(ip);
                                                       // The scanned address equal to the local one is
                                                       // reported as loopback and flagged local, though its
                                                       // host name was looked up from the real address.
                                                       bool isLocal = ip.Equals(localAddress);
                                                       IPAddress addr = isLocal ? IPAddress.Loopback : ip;
                                                       
                                                       var discoveredServer = new DiscoveredServer(addr, hostName.Item1, isLocal, serverVersion);
                                                       _logger.Info($"Server [{addr} [{ip}], {hostName.Item1}, {serverVersion}] discovered.");

                                                       // OnNext is called from the probing task itself, so
                                                       // observers see hits as each one connects, in no
                                                       // fixed order.
                                                       observer.OnNext(discoveredServer);
                                                       return (discoveredServer, true);
                                                   }
                                               }
                                               catch (Exception)
                                               {
                                                   //nothing
                                               }
                                               finally
                                               {
                                                   client?.Dispose();
                                               }

                                               // A failed connection and any exception caught above
                                               // both end here as a placeholder marked
                                               // unsuccessful, which the collection step drops.
                                               return (new DiscoveredServer(ip, "", false, ""), false);
                                           }));
                    }

                    await Task.WhenAll(tasks).ConfigureAwait(false);

                    // Only completed, successful probes are kept, and the list is not
                    // deduplicated, so a server that answers in two sweeps appears twice.
                    servers.AddRange(tasks.Where(t => t.Exception == null && t.IsCompleted && !t.IsCanceled && !t.IsFaulted).Select(r => r.Result).Where(r => r.success).Select(r => r.discoveredServer));
                }
                catch (Exception)
                {
                    // ignore exceptions
                }

                iteration++;
            }

            observer.OnCompleted();

            return servers;
        }


        /// <summary>
        /// Reverse-resolves the address through DNS; if the lookup fails, the address text stands
        /// in as the host name, and the caller uses only the name.
        /// </summary>
        private static Tuple<string, List<IPAddress>> GetHostName(IPAddress addr)
        {
            try
            {
                IPHostEntry entry = Dns.GetHostEntry(addr);
                return Tuple.Create(entry.HostName, entry.AddressList.ToList());
            }
            catch (Exception)
            {
                return Tuple.Create(addr.ToString(), new List<IPAddress> { addr });
            }
        }
    }
}
