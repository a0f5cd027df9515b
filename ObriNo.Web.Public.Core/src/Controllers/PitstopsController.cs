/*
 * Lists the pit stops of one session by asking the timing service for that session id and
 * returning its stops under items; a reply not marked successful is raised as an exception holding
 * the service's error text.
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
public class PitstopsController : ApiControllerBase
{
    private readonly ITimingServiceClient _timingServiceClient;

    /// <inheritdoc />
    public PitstopsController(ITimingServiceClient timingServiceClient, IDnsClient dnsClient, IHttpContextAccessor accessor)
        : base(dnsClient, accessor)
    {
        _timingServiceClient = timingServiceClient;
    }

    [HttpGet("/currentPitstops/{sessionId}")]
    public async Task<IActionResult> GetPitstops(int sessionId)
    {
        var pits = await _timingServiceClient.GetSessionPitstops(sessionId);
        if (pits?.Success == true)
        {
            // Only the stops collection is sent, and the reply's other fields are dropped.
            return Ok(new { items = pits.Stops });
        }

        throw new Exception(pits.Error);
    }
}
