/*
 * Answers two GET routes by forwarding merge lookups to the injected timing service client and
 * reshaping its replies into anonymous JSON objects. One returns a merge's stored fields nested
 * under a "merge" key. The other has the client calculate a merge result for an event and returns
 * it with flags and a percentage difference.
 */
using ObriNo.Core.Enums;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using Microsoft.AspNetCore.Mvc;

namespace ObriNo.Web.Private.Core.Controllers;

[ApiController]
public class MergeController : ControllerBase
{
    private readonly ITimingServiceClient _timingServiceClient;

    public MergeController(ITimingServiceClient timingServiceClient)
    {
        _timingServiceClient = timingServiceClient;
    }

    [HttpGet("/merge/{mergeId}")]
    public async Task<IActionResult> GetMerge(int mergeId)
    {
        var merge = await _timingServiceClient.GetMerge(mergeId);
        return Ok(new {
            merge = new {
                mergeId = merge.Merge.Id,
                mergeName = merge.Merge.Name,
                mergeStatus = merge.Merge.Status,
                lastPrinted = merge.Merge.LastPrinted,
                resultConfirmationTime = merge.Merge.ResultConfirmationTime, 
                resultsByClass = merge.Merge.ResultsByClass, 
                resultsBySubClass = merge.Merge.ResultsBySubClass,
            }
        });
    }

    [HttpGet("/merge/{eventId}/{mergeId}/result")]
    public async Task<IActionResult> GetMergeResult(int eventId, int mergeId)
    {
        // Both boolean arguments are fixed to false and the grid option to default(GridOption), so
        // callers of this route cannot vary them.
        var result =
            await _timingServiceClient.CalculateMergeResult(eventId, mergeId, false, false, default(GridOption));
    
        // The percentageDiff key is filled from SessionPercentageDiff, so the JSON name differs
        // from the client property.
        return Ok(new
        {
            results = result.Result,
            hasQualifyingGroups = result.HasQualifyingGroups,
            percentageDiff = result.SessionPercentageDiff,
        });
    }
}
