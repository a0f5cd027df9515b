/*
 * Scores grid position points within each sub class. Non-null results are grouped, and
 * GridPositionPointsScheme orders each group by grid position.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace RaceManagement.Core.Model.PointSchemes
{
  [Description("Grid Position By Sub Class")]
  public class GridPositionBySubClassPointsScheme : GridPositionPointsScheme
  {
    public override void AssignPoints(IList<ConfirmedResult> result, PointSchemeType type)
    {
      // Results with no race competitor form one empty-key group. Groups follow the order in which
      // their first member appears.
      var bySubClass = result.Where(r => r != null).Select(r => new { r, subClass = r.RaceCompetitor == null ? string.Empty : r.RaceCompetitor.SubClassExcNovice }).GroupBy(a => a.subClass, a => a.r).Select(g => new { key = g.Key, Result = g.ToList() });
      foreach (var classResult in bySubClass)
      {
        base.AssignPoints(classResult.Result, type);
      }
    }
  }
}
