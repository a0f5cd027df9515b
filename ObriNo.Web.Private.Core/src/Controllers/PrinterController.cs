/*
 * Answers one GET route by listing printers through the injected timing service client and
 * returning them under a "printers" key.
 */
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using Microsoft.AspNetCore.Mvc;

namespace ObriNo.Web.Private.Core.Controllers;

[ApiController]
public class PrinterController : ControllerBase
{
    private readonly ITimingServiceClient _timingServiceClient;

    public PrinterController(ITimingServiceClient timingServiceClient)
    {
        _timingServiceClient = timingServiceClient;
    }

    [HttpGet("/printers")]
    public async Task<IActionResult> GetPrinters()
    {
        // Passes false for the client's only flag, so this route cannot vary it.
        var printers = await _timingServiceClient.GetPrinters(false);
        return Ok(new { printers = printers.Printers });
    }
}
