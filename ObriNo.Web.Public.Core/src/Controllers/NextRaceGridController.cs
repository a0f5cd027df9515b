/*
 * Exposes the grid for the next race session. The event id route segment is optional, and whatever
 * is bound, null included, goes to the timing service. A successful reply's event, session,
 * session name, competitors and grid type are returned together; any other reply becomes an
 * exception with its error text.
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
public class NextRaceGridController : ApiControllerBase
{
    private readonly ITimingServiceClient _timingServiceClient;

    /// <inheritdoc />
    public NextRaceGridController(ITimingServiceClient timingServiceClient, IDnsClient dnsClient, IHttpContextAccessor accessor)
        : base(dnsClient, accessor)
    {
        _timingServiceClient = timingServiceClient;
    }

    /// <summary>
    /// Both templates reach this action, and on the bare /nextRaceGrid path eventId stays null.
    /// </summary>
    [HttpGet("/nextRaceGrid")]
    [HttpGet("/nextRaceGrid/{eventId}")]
    public async Task<IActionResult> GetNextRaceGrid(int? eventId)
    {
        var raceGrid = await _timingServiceClient.GetNextRaceGrid(eventId);
        if (raceGrid?.Success == true)
        {
            return Ok(new { eventId = raceGrid.EventId, sessionId = raceGrid.SessionId, sessionName = raceGrid.SessionName, items = raceGrid.SessionCompetitors, grid = raceGrid.GridType });
        }

        throw new Exception(raceGrid.Error);
    }
}
