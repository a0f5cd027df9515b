/*
 * Returns the merged current leaderboard from the timing service, passing the team query flag
 * straight through and wrapping the reply's name and merged rows for the client; a reply not
 * marked successful is raised as an exception carrying the service's error text.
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
public class LeaderboardController : ApiControllerBase
{
    private readonly ITimingServiceClient _timingServiceClient;

    /// <inheritdoc />
    public LeaderboardController(ITimingServiceClient timingServiceClient, IDnsClient dnsClient, IHttpContextAccessor accessor)
        : base(dnsClient, accessor)
    {
        _timingServiceClient = timingServiceClient;
    }

    [HttpGet("/currentLeaderboard")]
    public async Task<IActionResult> GetCurrentLeaderboard([FromQuery]bool team)
    {
        var leaderboard = await _timingServiceClient.GetMergeLeaderboard(team);
        if (leaderboard?.Success == true)
        {
            return Ok(new { name = leaderboard.Name, items = leaderboard.MergeResult });
        }

        throw new Exception(leaderboard.Error);
    }
}
