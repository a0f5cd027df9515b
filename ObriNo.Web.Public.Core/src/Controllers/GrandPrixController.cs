/*
 * Serves one event's leaderboard by passing the route's event id to the timing service client and
 * reshaping its reply into an items list and a maxprecision value; a reply not marked successful
 * is raised as an exception carrying the service's error text.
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
public class GrandPrixController : ApiControllerBase
{
    private readonly ITimingServiceClient _timingServiceClient;

    /// <inheritdoc />
    public GrandPrixController(ITimingServiceClient timingServiceClient, IDnsClient dnsClient, IHttpContextAccessor accessor)
        : base(dnsClient, accessor)
    {
        _timingServiceClient = timingServiceClient;
    }

    [HttpGet("/gpleaderboard/{eventId}")]
    public async Task<IActionResult> GetLeaderboard(int eventId)
    {
        var leaderboard = await _timingServiceClient.GetLeaderboard(eventId);
        // The null-conditional test lets only a present reply whose Success is true reach Ok.
        if (leaderboard?.Success == true)
        {
            return Ok(new { items = leaderboard.Leaderboard, maxprecision = leaderboard.MaxPrecision });
        }

        throw new Exception(leaderboard.Error);
    }
}
