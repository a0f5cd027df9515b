/*
 * Returns the event list of one session by forwarding the route's session id to the timing service
 * and wrapping the events under items.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using ObriNo.Web.Public.Core.Services;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Tv;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace ObriNo.Web.Public.Core.Controllers;

[ApiController]
public class SessionController : ApiControllerBase
{
    private readonly ITimingServiceClient _timingServiceClient;

    /// <inheritdoc />
    public SessionController(ITimingServiceClient timingServiceClient, IDnsClient dnsClient, IHttpContextAccessor accessor)
        : base(dnsClient, accessor)
    {
        _timingServiceClient = timingServiceClient;
    }

    [HttpGet("/session/{sessionId}/events")]
    public async Task<IActionResult> GetSessionEvents(int sessionId)
    {
        var sessionEvents = await _timingServiceClient.GetSessionEvents(sessionId);

        // Success is not checked here, so the SessionEvents value is returned with an OK status
        // whatever the reply reports.
        return Ok(new { items = sessionEvents.SessionEvents });
    }
}
