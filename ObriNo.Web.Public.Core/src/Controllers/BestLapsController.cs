/*
 * Answers GET /bestLaptimes. It turns optional query values into a track id, class id, date range
 * and maximum, asks the timing service for best laps, and returns them fastest first with 1-based
 * positions. A value that is missing or fails to parse becomes null instead of causing an error. A
 * failed or null reply still gives a 200 with an empty bestLaps array.
 */
using System.Text.RegularExpressions;
using ObriNo.Web.Public.Core.Services;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace ObriNo.Web.Public.Core.Controllers;

[ApiController]
public class BestLapsController(ITimingServiceClient timingServiceClient,
    IDnsClient dnsClient,
    IHttpContextAccessor accessor)
    : ApiControllerBase(dnsClient, accessor)
{
    /// <summary>
    /// Up to three digits followed by a unit: d for days, w for weeks, m for months. A unit with no
    /// digits, such as "d", matches but fails int.TryParse, so ParseDate returns null.
    /// </summary>
    private const string DateRegex = "^([0-9]{0,3})([d,w,m])$";

    [HttpGet("/bestLaptimes")]
    public async Task<IActionResult> GetBestLaps([FromQuery(Name = "t")]string trackIdQs, [FromQuery(Name = "c")]string clsIdQs,
        [FromQuery(Name = "sc")]string subCldQs, 
        [FromQuery(Name = "from")]string fromQs,
        [FromQuery(Name = "to")]string toQs, 
        [FromQuery(Name = "max")]string maxQs)
    {
        int? trackId = ParseInt(trackIdQs);
        int? clsId = ParseInt(clsIdQs);
        // The formatter sets the direction: from counts back and to counts forward. For example,
        // from=2w gives today minus 14 days, and to=1m gives today plus one month.
        DateTime? from = ParseDate(fromQs, v => v * -1);
        DateTime? to = ParseDate(toQs, v => v);
        int? max = ParseInt(maxQs);
        
        GetBestLaptimesArgs.Response resp = await timingServiceClient.GetBestLaptimes(trackId, clsId, subCldQs, from,  to, max);

        if (resp?.Success == true)
        {
            return Ok(new
            {
                isMultiClass = resp.IsMultiClass,
                bestLaps = resp.BestLaps.OrderBy(l => l.BestLaptime).Select((l,pos) => new 
                {
                    pos = pos + 1,
                    name = l.CompetitorName,
                    bestLaptime = l.BestLaptime,
                    whenSet = l.WhenSet, 
                    sessionName = l.SessionName, 
                    sessionClass = l.ClassCode,
                    className = l.ClassName
                }).ToArray()
            });
        }

        // isMultiClass is left out of this reply.
        return Ok(new { bestLaps = new object[0] });
    }

    private DateTime? ParseDate(string val, Func<int,int> valueFormatter)
    {
        if (string.IsNullOrWhiteSpace(val))
            return null;

        // "0" means today at local midnight, for either bound.
        if (val == "0")
            return DateTime.Today;
        
        var result = Regex.Match(val, DateRegex);
        if (result.Success && result.Groups.Count == 3)
        {
            var numRaw = result.Groups[1];
            var opTime = result.Groups[2];

            if (int.TryParse(numRaw.Value, out int num))
            {
                switch (opTime.Value)
                {
                    case "d":
                        return DateTime.Today.AddDays(valueFormatter(num));
                    case "w":
                        return DateTime.Today.AddDays(valueFormatter(num * 7));
                    case "m":
                        return DateTime.Today.AddMonths(valueFormatter(num));
                }
            }   
        }

        return null;
    }

    private int? ParseInt(string val)
    {
        if (string.IsNullOrWhiteSpace(val) || !int.TryParse(val, out int numVal)) 
            return null;
        
        return numVal;
    }
}
