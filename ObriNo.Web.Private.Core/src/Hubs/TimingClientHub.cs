/*
 * SignalR hub, open to unauthenticated clients through AllowAnonymous, that forwards a client's
 * resynchronize request to the injected timing service client.
 */
using System.Threading.Tasks;
using ObriNoService.Client;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;


namespace ObriNo.Web.Private.Core.Hubs
{
    [AllowAnonymous]
    public class TimingClientHub: Hub
    {
        private readonly ITimingServiceClient _timingServiceClient;

        public TimingClientHub(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;
        }

        /// <summary>
        /// Awaited, so the client's invocation finishes only once the timing service's
        /// resynchronize call finishes.
        /// </summary>
        public async Task Resynchronize()
        {
            await _timingServiceClient.Resynchronize();
        }
    }
}
