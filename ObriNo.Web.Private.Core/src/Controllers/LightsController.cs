/*
 * Exposes one POST endpoint that passes a flag id and safety light state from the JSON body to the
 * timing service. It answers 200 OK once that awaited call finishes without throwing.
 */
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNoService.Client;
using Microsoft.AspNetCore.Mvc;

namespace ObriNo.Web.Private.Core.Controllers
{
	
	/// <summary>
	/// ApiController makes the complex SetFlagArgs parameter bind from the request body.
	/// </summary>
	[ApiController]
    public class LightsController : ControllerBase
    {
	    private readonly ITimingServiceClient _timingServiceClient;

	    public LightsController(ITimingServiceClient timingServiceClient)
	    {
		    _timingServiceClient = timingServiceClient;
	    }

		public class SetFlagArgs
		{
			public int FlagId { get; set; }
			public SafetyLightState State { get; set; }
		}

		[HttpPost("/lights/set")]
		public async Task<IActionResult> SetFlag(SetFlagArgs args)
		{
			await _timingServiceClient.SetSafetyLight(args.FlagId, args.State);
			
			return Ok();
		}
	}
}
