/*
 * Returns the result of a previous race. An optional event id from the route goes to the timing
 * service. A successful reply is flattened into event id, session id, session name, start time,
 * result rows and maxprecision fields. A reply not marked successful ends in an exception with the
 * service's error text.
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
public class PreviousRaceResultController : ApiControllerBase
{
    private readonly ITimingServiceClient _timingServiceClient;

    /// <inheritdoc />
    public PreviousRaceResultController(ITimingServiceClient timingServiceClient,
        IDnsClient dnsClient,
        IHttpContextAccessor accessor)
        : base(dnsClient, accessor)
    {
        _timingServiceClient = timingServiceClient;
    }

    /// <summary>
    /// Either template reaches this action, and without the segment a null eventId is forwarded as
    /// is.
    /// </summary>
    [HttpGet("/previousResult")]
    [HttpGet("/previousResult/{eventId}")]
    public async Task<IActionResult> GetPreviousResult(int? eventId)
    {
        var previousResult = await _timingServiceClient.GetPreviousResult(eventId);
        if (previousResult?.Success == true)
        {
            return Ok(new
            {
                eventId = previousResult.EventId,
                sessionId = previousResult.SessionId,
                sessionName = previousResult.SessionName,
                startTime = previousResult.StartTime,
                items = previousResult.Result,
                maxprecision= previousResult.MaxPrecision,
            });
        }

        throw new Exception(previousResult.Error);
    }
}
