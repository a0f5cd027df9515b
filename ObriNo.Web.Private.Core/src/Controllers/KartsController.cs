/*
 * Exposes the kart and maintenance HTTP API as thin adapters over the injected timing service
 * client. Each action binds route, query or body values, makes one or two awaited client calls,
 * and returns either the client result or a reshaped anonymous JSON object. Every write action and
 * several reads check the result's Success flag and throw an Exception carrying its Error text,
 * leaving the response status to the ASP.NET Core pipeline. All routes are absolute because the
 * class sets no route of its own. GetAllKarts is the one action that joins data, matching each
 * kart's transponder number to a transponder id.
 */
using System;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto.Maintenance;
using Microsoft.AspNetCore.Mvc;
using System.Linq;
using System.Threading.Tasks;
using ObriNoService.Contracts.Command.Maintenance;
using ObriNoService.Contracts.Dto;

namespace ObriNo.Web.Private.Core.Controllers
{
	
	/// <summary>
	/// ApiController makes complex-typed parameters such as the Args classes bind from the JSON
	/// body. It also answers model-binding failures with an automatic 400 before the action runs.
	/// </summary>
	[ApiController]
    public class KartsController : ControllerBase
    {
	    private readonly ITimingServiceClient _timingServiceClient;

	    public KartsController(ITimingServiceClient timingServiceClient)
	    {
		    _timingServiceClient = timingServiceClient;
	    }

        /// <summary>
        /// Projects each kart to its id, class, number, name and number colours, a smaller shape
        /// than GetAllKarts, using the one-argument GetKarts overload.
        /// </summary>
        [HttpGet("/karts")]
        public async Task<IActionResult> GetKarts()
        {
	        var result = await _timingServiceClient.GetKarts();

            return Ok(new
            {
                karts = result.Karts.Select(k => new
                {
                    kartId = k.KartId,
                    raceClassId = k.RaceClassId,
                    number = k.Number,
                    name = k.Name,
                    numberBgColour = k.NumberBgColour,
                    numberFgColour = k.NumberFgColour
                })
            });
        }

        /// <summary>
        /// showArchived is read from the query string and passed straight to GetKarts; a request
        /// that omits it binds as false.
        /// </summary>
        [HttpGet("/allKarts")]
        public async Task<IActionResult> GetAllKarts([FromQuery] bool showArchived)
        {
            // Transponders are fetched first so each kart's transponder number can be mapped to a
            // transponder id, reported as transponderShortId.
            var transponderResult = await _timingServiceClient.GetTransponders();

            // Zero and negative long numbers are dropped. ToLookup groups duplicate long numbers,
            // so ToDictionary sees each key once and keeps the first id in source order. For
            // example, ids 3 and 8 both with long number 1234567 and id 5 with 0 give {1234567:
            // 3}. If the transponder call fails, the dictionary is empty and every kart gets a
            // null short id instead of the action failing.
            var txShortCodes = transponderResult.Success
                ? transponderResult.Transponders.Where(t => t.LongNumber > 0)
                    .ToLookup(t => t.LongNumber)
                    .ToDictionary(t => t.Key, t => t.Select(x => x.TransponderId).First())
                : new System.Collections.Generic.Dictionary<int, int>();
            
	        // The second argument is fixed at true; only showArchived varies per request.
	        var result = await _timingServiceClient.GetKarts(showArchived, true);

            // With the map above, a kart with TransponderNumber 1234567 gets transponderShortId 3,
            // and a kart whose number is 0 or not in the map gets null. ToArray evaluates the
            // whole projection here, before Ok returns.
            return Ok(new
            {
	            karts = result.Karts.Select(k => new
	            {
		            kartId = k.KartId,
		            archived = k.Archived,
		            isAvailable = k.IsAvailable,
		            number = k.Number,
		            name = k.Name,
		            raceClassId = k.RaceClassId,
		            raceClassName = k.RaceClassName,
		            transponderNumber = k.TransponderNumber,
		            transponderShortId = txShortCodes.TryGetValue(k.TransponderNumber, out int tx) ? tx : (int?)null,
		            chassisNumber = k.ChassisNumber,
		            engineNumber = k.EngineNumber,
		            notes = k.Notes,
                    numberBgColour = k.NumberBgColour,
                    numberFgColour = k.NumberFgColour
                }).ToArray()
            });
        }
        
        /// <summary>
        /// Classes are passed through in the client's own shape under a classes key.
        /// </summary>
        [HttpGet("/raceClasses")]
        public async Task<IActionResult> GetClasses()
        {
            var result = await _timingServiceClient.GetRaceClasses();

            return Ok(new
            {
                classes = result.Classes
            });
        }
        
        [HttpGet("/mechanics")]
        public async Task<IActionResult> GetMechanics()
        {
            var result = await _timingServiceClient.Maintenance.GetMechanics();

            return Ok(new
            {
                mechanics = result.Mechanics
            });
        }

        [HttpGet("/maintenanceSettings")]
		public async Task<IActionResult> GetMaintenanceSettings()
		{
			var result = await _timingServiceClient.GetKartMaintenanceSettings();
			// On success the three settings are wrapped in a settings object. On failure the Error
			// text becomes the message of a thrown Exception rather than a shaped error response.
			if (result.Success)
				return Ok(new
				{
					settings = new
					{
						fuelLapsPerTank = result.FuelLapsPerTank,
						serviceItems = result.ServiceItems,
						components = result.Components
					}
				});

			throw new Exception(result.Error);
		}

		/// <summary>
		/// Bound from the JSON body; an omitted FuelLapsPerTank binds as 0 and is forwarded with
		/// that value.
		/// </summary>
		public class SaveMaintenanceSettingsArgs
		{
			public int FuelLapsPerTank { get; set; }
		}

		[HttpPut("/maintenanceSettings")]
		public async Task<IActionResult> UpdateKartMaintenanceSettings(SaveMaintenanceSettingsArgs args)
		{
			var result = await _timingServiceClient.UpdateKartMaintenanceSettings(args.FuelLapsPerTank);

			// Each write action prefixes the service's Error with its own message, so the thrown
			// exception names the operation that failed.
			if (!result.Success)
				throw new Exception("Failed to update maintenance settings. " + result.Error);

			return Ok();
		}

		[HttpGet("/kartSafetyChecks")]
		public async Task<IActionResult> GetKartSafetyChecks()
		{
			var result = await _timingServiceClient.Maintenance.GetKartSafetyChecks();
			if (result.Success)
				return Ok(new
				{
					safetyChecks = result.SafetyChecks
				});
			throw new Exception(result.Error);
		}

		/// <summary>
		/// KartIds lets one request record the same check against several karts; the array is
		/// forwarded as received.
		/// </summary>
		public class RecordKartSafetyChecksArgs
		{
			public int[] KartIds { get; set; }
			public string UserName { get; set; }
		}
		
		[HttpPost("/kartSafetyChecks")]
		public async Task<IActionResult> RecordKartSafetyChecks(RecordKartSafetyChecksArgs args)
		{
			// The check time is the server's local clock when the request is handled, not a value
			// from the client. The single-kart endpoint further down makes the same call with a
			// one-element array.
			var result = await _timingServiceClient.Maintenance.RecordSafetyChecks(args.KartIds, DateTime.Now, args.UserName);

			if (!result.Success)
				throw new Exception("Failed to record safety check. " + result.Error);

			return Ok();
		}

        /// <summary>
        /// kartId comes from the route segment; a non-numeric segment fails binding and, under
        /// ApiController, is answered with 400 before the client is called.
        /// </summary>
        [HttpGet("/kart/{kartId}/maintenanceHistory")]
        public async Task<IActionResult> GetMaintenanceHistory(int kartId)
        {
	        var result = await _timingServiceClient.GetKartMaintenanceHistory(kartId);

			if (result.Success)
				return Ok(new
				{
					history = result.History
				});
			throw new Exception(result.Error);			
        }

        /// <summary>
        /// from is optional and arrives as null when the query omits it. The client takes from
        /// before to, the reverse of this action's parameter order.
        /// </summary>
        [HttpGet("/kart/{kartId}/maintenanceInfo")]
        public async Task<IActionResult> GetMaintenanceInfo(int kartId, [FromQuery] DateTime to, [FromQuery] DateTime? from)
        {
	        var result = await _timingServiceClient.GetKartMaintenanceInfo(kartId, from, to);

	        // The client result is returned whole rather than reshaped into an anonymous object.
	        if (result.Success)
		        return Ok(result);
	        
	        throw new Exception(result.Error);
        }
        
        [HttpGet("/upcomingServicing")]
        public async Task<IActionResult> GetUpcomingServicing()
        {
	        var result = await _timingServiceClient.Maintenance.GetUpcomingServiceItems();

	        if (result.Success)
		        return Ok(result);
	        
	        throw new Exception(result.Error);
        }

        /// <summary>
        /// Every SaveKartArgs field is forwarded, including Notes, Archived and IsAvailable. Fields
        /// missing from the body bind to null, 0 or false and are sent with those values.
        /// </summary>
        [HttpPut("/kart/{kartId}")]
        public async Task<IActionResult> UpdateKart(int kartId, SaveKartArgs args)
        {
	        var result = await _timingServiceClient.UpdateKart(kartId, args.Name, args.Number, args.RaceClassId, args.ChassisNumber, args.EngineNumber, args.TransponderNumber, args.Notes, args.Archived, args.IsAvailable);

	        if (!result.Success)
		        throw new Exception($"Failed to update kart {kartId}. {result.Error}");
	        
	        return Ok();
        }

        /// <summary>
        /// Shared by UpdateKart and AddKart; AddKart forwards every field except Notes and
        /// Archived, which it ignores.
        /// </summary>
        public class SaveKartArgs
        {
	        public string Name { get; set; }
	        public string Number { get; set; }
	        public int RaceClassId { get; set; }
	        public string ChassisNumber { get; set; }
	        public string EngineNumber { get; set; }
	        public int TransponderNumber { get; set; }
	        public string Notes { get; set; }
	        public bool Archived { get; set; }
	        public bool IsAvailable { get; set; }
        }
        
        [HttpPost("/kart")]
        public async Task<IActionResult> AddKart(SaveKartArgs args)
        {
	        var result = await _timingServiceClient.AddKart(args.Name, args.Number, args.RaceClassId, args.ChassisNumber, args.EngineNumber, args.TransponderNumber, args.IsAvailable);

	        if (!result.Success)
		        throw new Exception("Failed to add kart. " + result.Error);
	        
	        return Ok();
        }

        /// <summary>
        /// Shared by the allocate and unassign actions; UnassignKart reads only SessionId and
        /// RaceCompetitorId, so KartId has no effect there.
        /// </summary>
        public class AllocateKartArgs
        {
	        public int SessionId { get; set; }
	        public int RaceCompetitorId { get; set; }
	        public int KartId { get; set; }
        }
        
        [HttpPost("/kart/allocate")]
        public async Task<IActionResult> AllocateKart(AllocateKartArgs args)
        {
	        // The fourth argument is fixed at false here and in UnassignKart.
	        var result = await _timingServiceClient.AssignKart(args.SessionId, args.RaceCompetitorId, args.KartId, false);

	        if (!result.Success)
		        throw new Exception("Failed to allocate kart. " + result.Error);
	        
	        return Ok();
        }

        [HttpPost("/kart/unassign")]
        public async Task<IActionResult> UnassignKart(AllocateKartArgs args)
        {
	        var result = await _timingServiceClient.UnassignKart(args.SessionId, args.RaceCompetitorId, false);

	        if (!result.Success)
		        throw new Exception("Failed to unassign kart. " + result.Error);
	        
	        return Ok();
        }

        /// <summary>
        /// Serves both the add and update actions; on update the item id comes from the route
        /// instead of the body. IntervalType is a contract type bound from the body and forwarded
        /// untouched.
        /// </summary>
        public class SaveServiceItemArgs
        {
	        public string Code { get; set; }
	        public string Description { get; set; }
	        public ServiceIntervalTypeInfo IntervalType { get; set; }
	        public int Interval { get; set; }
        }
        
        [HttpPost("/serviceItem")]
        public async Task<IActionResult> AddServiceItem(SaveServiceItemArgs args)
        {
	        var result = await _timingServiceClient.Maintenance.AddServiceItem(args.Code, args.Description, args.IntervalType, args.Interval);

	        if (!result.Success)
		        throw new Exception("Failed to add service item. " + result.Error);
	        
	        return Ok();
        }
        
        [HttpPut("/serviceItem/{serviceItemId}")]
        public async Task<IActionResult> UpdateServiceItem(int serviceItemId, SaveServiceItemArgs args)
        {
	        var result = await _timingServiceClient.Maintenance.UpdateServiceItem(serviceItemId, args.Code, args.Description, args.IntervalType, args.Interval);

	        if (!result.Success)
		        throw new Exception("Failed to update service item. " + result.Error);
	        
	        return Ok();
        }

        public class SaveComponentArgs
        {
	        public string Code { get; set; }
	        public string Description { get; set; }
        }
        
        [HttpPost("/component")]
        public async Task<IActionResult> AddComponent(SaveComponentArgs args)
        {
	        var result = await _timingServiceClient.Maintenance.AddKartComponent(args.Code, args.Description);

	        if (!result.Success)
		        throw new Exception("Failed to add component. " + result.Error);
	        
	        return Ok();
        }
        
        [HttpPut("/component/{componentId}")]
        public async Task<IActionResult> UpdateComponent(int componentId, SaveComponentArgs args)
        {
	        var result = await _timingServiceClient.Maintenance.UpdateKartComponent(componentId, args.Code, args.Description);

	        if (!result.Success)
		        throw new Exception("Failed to update component. " + result.Error);
	        
	        return Ok();
        }

        public class RecordKartServicingArgs
        {
	        public int ServiceItemId { get; set; }
	        public string UserName { get; set; }
        }
        
        [HttpPost("/kart/{kartId}/service")]
        public async Task<IActionResult> RecordKartServicing(int kartId, RecordKartServicingArgs args)
        {
	        // kartId from the route and ServiceItemId and UserName from the body are combined into
	        // one servicing record call.
	        var result = await _timingServiceClient.RecordKartServicing(kartId, args.ServiceItemId, args.UserName);

	        if (!result.Success)
		        throw new Exception("Failed to record kart servicing. " + result.Error);
	        
	        return Ok();
        }

        public class RecordKartComponentReplacementArgs
        {
	        public int ComponentItemId { get; set; }
	        public string UserName { get; set; }
        }
        
        [HttpPost("/kart/{kartId}/component")]
        public async Task<IActionResult> RecordKartComponentReplacement(int kartId, RecordKartComponentReplacementArgs args)
        {
	        var result = await _timingServiceClient.RecordKartComponentReplacement(kartId, args.ComponentItemId, args.UserName);

	        if (!result.Success)
		        throw new Exception("Failed to record component change. " + result.Error);
	        
	        return Ok();
        }

        public class RecordSafetyChecksArgs
        {
	        public string UserName { get; set; }
        }
        
        [HttpPost("/kart/{kartId}/safetyCheck")]
        public async Task<IActionResult> RecordSafetyChecks(int kartId, RecordSafetyChecksArgs args)
        {
	        // Single-kart form of the bulk safety-check endpoint: kartId is wrapped in a
	        // one-element array and stamped with the server's local time.
	        var result = await _timingServiceClient.Maintenance.RecordSafetyChecks(new [] { kartId }, DateTime.Now, args.UserName);
	        
	        if (!result.Success)
		        throw new Exception("Failed to record safety check. " + result.Error);
	        
	        return Ok();
        }

        [HttpGet("/kart/reports")]
        public async Task<IActionResult> GetKartReports()
        {
	        var result = await _timingServiceClient.Maintenance.GetKartReports();
	        
	        if (!result.Success)
		        throw new Exception(result.Error);
	        
	        // ToLocalTime converts to the server's time zone. A DateTime of Unspecified kind is
	        // treated as UTC, and one already Local is unchanged. The null-conditional keeps a
	        // null WhenAcknowledged as null instead of converting it.
	        return Ok(new
	        {
		        reports = result.Reports.Select(r => new
			        {
				        kartReportId = r.KartReportId,
				        kartId = r.KartId,
				        kartNumber = r.KartNumber,
				        kartName = r.KartName,
				        kartNumberBgColour = r.KartNumberBgColour,
				        kartNumberFgColour = r.KartNumberFgColour,
				        notes = r.Notes,
				        whenReported = r.WhenReported.ToLocalTime(),
				        whenAcknowledged = r.WhenAcknowledged?.ToLocalTime()
			        })
	        });        
        }
        
        public class AddKartReportArgs
        {
	        public string Notes { get; set; }
        }

        [HttpPost("/kart/{kartId}/report")]
        public async Task<IActionResult> AddKartReport(int kartId, AddKartReportArgs args)
        {
	        var result = await _timingServiceClient.Maintenance.AddKartReport(kartId, args.Notes);
	        
	        if (!result.Success)
		        throw new Exception("Failed to record kart report. " + result.Error);
	        
	        return Ok();
        }
        
        public class AcknowledgeKartReportArgs
        {
	        public int KartReportId { get; set; }
        }

        [HttpPut("/kart/{kartId}/acknowledgeReport")]
        public async Task<IActionResult> AcknowledgeKartReport(int kartId, AcknowledgeKartReportArgs args)
        {
	        // The kart id from the route and the report id from the body are both passed to the
	        // service.
	        var result = await _timingServiceClient.Maintenance.AcknowledgeKartReport(kartId, args.KartReportId);
	        
	        if (!result.Success)
		        throw new Exception("Failed to acknowledge kart report. " + result.Error);
	        
	        return Ok();
        }
        
    }
}
