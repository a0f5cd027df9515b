/*
 * Exposes GET and POST on one absolute path: GET returns the timing service's latest circuit
 * safety check as is, and POST records a check under the name sent in the body.
 */
using System.Threading.Tasks;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using Microsoft.AspNetCore.Mvc;

namespace ObriNo.Web.Private.Core.Controllers
{
	public class GarageController : ControllerBase
	{
		private readonly ITimingServiceClient _timingServiceClient;

		public GarageController(ITimingServiceClient timingServiceClient)
		{
			_timingServiceClient = timingServiceClient;
		}

		[HttpGet("/circuitSafetyChecks")]
		public async Task<IActionResult> GetCircuitSafetyChecks()
		{
			var result = await _timingServiceClient.GetLatestCircuitSafetyCheck();

			return Ok(result);
		}

		public class RecordCircuitSafetyChecksArgs
		{
			public string CheckedBy { get; set; }
		}

		/// <summary>
		/// FromBody is spelled out because this controller has no ApiController attribute to infer
		/// body binding for the args class.
		/// </summary>
		[HttpPost("/circuitSafetyChecks")]
		public async Task<IActionResult> RecordCircuitSafetyChecks([FromBody] RecordCircuitSafetyChecksArgs args)
		{
			await _timingServiceClient.RecordCircuitSafetyCheck(args.CheckedBy);
			return Ok();
		}
	}
}
