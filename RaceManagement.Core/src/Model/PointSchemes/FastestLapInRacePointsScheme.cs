/*
 * Orders results by fastest lap and passes only qualifying entries to the standard scheme, so
 * entries that are filtered out are never handed to it.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.PointSchemes
{
  public class FastestLapInRacePointsScheme : StandardPointsScheme
  {
    public override void AssignPoints(IList<ConfirmedResult> result, PointSchemeType type)
    {
      // An entry needs to be a starter, have more than one lap and have a best lap over one
      // second. Equal best laps go to the earlier BestLapTimestamp.
      var order = result.Where(x => x != null && x.Starter && x.Laps > 1 && x.BestLapTime > TimeStamp.FromSeconds(1)).OrderBy(x => x.BestLapTime).ThenBy(x => x.BestLapTimestamp).ToList();
      base.AssignPoints(order, type);
    }

    public override void AssignPoints(Merge merge, IList<MergeResult> result, PointSchemeType type)
    {
      // Merge results need an overall lap time over one second. Ties keep their input order.
      var order = result.Where(x => x != null && x.OverallLaptime.HasValue && x.OverallLaptime.Value > TimeStamp.FromSeconds(1)).OrderBy(x => x.OverallLaptime).ToList();
      base.AssignPoints(merge, order, type);
    }
  }
}
