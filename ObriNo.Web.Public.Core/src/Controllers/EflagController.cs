/*
 * Serves GET /eflag/notifications by passing the sessionId query value to the timing service's
 * driver notification client and returning its notifications as they are.
 */
using ObriNoService.Client;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace ObriNo.Web.Public.Core.Controllers;

[ApiController]
public class EflagController(ITimingServiceClient timingServiceClient) : ControllerBase
{
    [HttpGet("/eflag/notifications")]
    public async Task<IActionResult> GetNotifications([FromQuery]int sessionId)
    {
        var resp = await timingServiceClient.DriverNotification.GetNotifications(sessionId);
        
        return Ok(resp.Notifications);
    }
}
