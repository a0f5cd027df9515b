/*
 * Awards endurance points. The sub class scheme splits race or merge results by sub class, sorts
 * each group by Position and passes it to the inherited AssignPoints, so each sub class is scored
 * as its own field. The open scheme walks results in the given order and works out its own
 * position: the first four classified results each take a new position, and later ones share a
 * position while their lap count matches the previous one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace RaceManagement.Core.Model.PointSchemes
{
  [Description("Split By Sub Class")]
  public class C100EndurancePointsScheme : StandardPointsScheme
  {
    public override void AssignPoints(IList<ConfirmedResult> result, PointSchemeType type)
    {
      Dictionary<string, List<ConfirmedResult>> grouped = new Dictionary<string, List<ConfirmedResult>>();
      foreach (ConfirmedResult r in result)
      {
        if (r is null) continue;
        // Results with no race competitor are all pooled under the empty-string key.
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
        // Grouping keeps the input order, so each group is sorted by Position before scoring. This
        // sort is not stable, so results with equal positions may swap.
        classResult.Sort((cr1, cr2) => cr1.Position.CompareTo(cr2.Position));
        base.AssignPoints(classResult, type);
      }
    }

    public override void AssignPoints(Merge merge, IList<MergeResult> result, PointSchemeType type)
    {
      Dictionary<string, List<MergeResult>> grouped = new Dictionary<string, List<MergeResult>>();
      foreach (MergeResult r in result)
      {
        if (r is null) continue;
        // Merge results are keyed on the competitor's SubClass, not on the SubClassExcNovice key
        // used for race results.
        string classKey = r.EventCompetitor == null ? string.Empty : r.EventCompetitor.Competitor.SubClass;
        if (!grouped.TryGetValue(classKey, out List<MergeResult> list))
        {
          list = new List<MergeResult>();
          grouped.Add(classKey, list);
        }
        list.Add(r);
      }

      foreach (List<MergeResult> classResult in grouped.Values)
      {
        classResult.Sort((cr1, cr2) => cr1.Position.CompareTo(cr2.Position));
        base.AssignPoints(merge, classResult, type);
      }
    }
  }

  [Description("Advance Leisure")]
  public class C100OpenEndurancePointsScheme : StandardPointsScheme
  {

    public override void AssignPoints(IList<ConfirmedResult> result, PointSchemeType type)
    {
      short pos = 0;
      short laps = 0;
      double? lastPoints = null;
      double? lastFinisherPoints = null;

      foreach (ConfirmedResult r in result)
      {
        if (r is null) continue;

        double points;
        // Excluded results are scored with the exclusion expression and leave pos and laps
        // untouched, but they still set lastPoints for the next result.
        if (r.IsExcluded)
        {
          points = EvaluatePositionExpression(GetPointsForExclusion(), result, r.RaceCompetitor, lastPoints, lastFinisherPoints);
        }
        else
        {
          // With laps 50,50,50,50,50,49,49 the positions run 1,2,3,4,4,5,5, because after fourth
          // place only a change in lap count moves the position on.
          if (pos < 4 || laps != r.Laps)
          {
            pos++;
          }
          // A position with no points expression scores zero.
          points = EvaluatePointsExpression(GetPoints(pos) ?? "0", result, r.RaceCompetitor, lastPoints, lastFinisherPoints);
          laps = r.Laps;
          if (r.Finisher)
          {
            lastFinisherPoints = points;
          }
        }

        // Points for any other scheme type are computed but not stored.
        if (type == PointSchemeType.Champ)
        {
          r.TrueChampPoints = Math.Round(r.TrueChampPoints + points, 2);
        }
        else if (type == PointSchemeType.Heat)
        {
          r.TrueHeatPoints = Math.Round(r.TrueHeatPoints + points, 2);
        }

        lastPoints = points;
      }
    }
  }
}
