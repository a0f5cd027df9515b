/*
 * Scores fastest-lap points separately for each sub class. It splits race or merge results into
 * groups and hands each group to the inherited fastest lap scheme, which filters and orders the
 * group itself.
 */
using System.Collections.Generic;
using System.Linq;

namespace RaceManagement.Core.Model.PointSchemes
{
  public class FastestLapInRaceBySubClassPointsScheme : FastestLapInRacePointsScheme
  {
    public override void AssignPoints(IList<ConfirmedResult> result, PointSchemeType type)
    {
      Dictionary<string, List<ConfirmedResult>> grouped = new Dictionary<string, List<ConfirmedResult>>();
      foreach (ConfirmedResult r in result)
      {
        if (r is null) continue;
        // Results without a race competitor share the empty-string group.
        string classKey = r.RaceCompetitor == null ? string.Empty : r.RaceCompetitor.SubClassExcNovice;
        if (!grouped.TryGetValue(classKey, out List<ConfirmedResult> list))
        {
          list = new List<ConfirmedResult>();
          grouped.Add(classKey, list);
        }
        list.Add(r);
      }

      foreach (List<ConfirmedResult> classResult in grouped.Values)
      {
        // ordering is done by the fastest lap scheme itself
        base.AssignPoints(classResult, type);
      }
    }

    public override void AssignPoints(Merge merge, IList<MergeResult> result, PointSchemeType type)
    {
      // Null merge results are skipped before grouping.
      List<MergeResult>[] grouped = result.Where(mr => mr != null).ToLookup(mr => mr.CompetitorSubClass).Select(x => x.ToList()).ToArray();
      foreach (List<MergeResult> classResult in grouped)
      {
        // ordering is done by the fastest lap scheme itself
        base.AssignPoints(merge, classResult, type);
      }
    }
  }
}
