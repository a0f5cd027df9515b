/*
 * Anonymous SignalR hub that lets clients ask the timing service client to resynchronize and that
 * logs each connect and disconnect with the caller's IP address.
 */
using ObriNoService.Client;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

using System.Threading.Tasks;

namespace ObriNo.Web.Public.Core.Hubs
{
    [AllowAnonymous]
    public class TimingClientHub : Hub
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly ILogger<TimingClientHub> _logger;

        public TimingClientHub(ITimingServiceClient timingServiceClient, ILogger<TimingClientHub> logger)
        {
            _timingServiceClient = timingServiceClient;
            _logger = logger;
        }

        /// <summary>
        /// Client-invocable method; it only awaits the injected timing service client's
        /// Resynchronize.
        /// </summary>
        public async Task Resynchronize()
        {
            await _timingServiceClient.Resynchronize();
        }

        public override async Task OnConnectedAsync()
        {
            // The remote address can be null, which is why "unknown" is logged instead.
            var remoteIp = Context.GetHttpContext().Connection.RemoteIpAddress;
            _logger.LogInformation("New connection from " + (remoteIp != null ? remoteIp.ToString() : "unknown"));
            await base.OnConnectedAsync();
        }

        public override async Task OnDisconnectedAsync(System.Exception exception)
        {
            var remoteIp = Context.GetHttpContext().Connection.RemoteIpAddress;
            _logger.LogInformation((remoteIp != null ? remoteIp.ToString() : "unknown") + " disconnected");
            await base.OnDisconnectedAsync(exception);
        }
    }
}
