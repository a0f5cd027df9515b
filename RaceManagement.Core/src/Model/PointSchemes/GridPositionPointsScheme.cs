/*
 * Passes non-null results to the standard scheme ordered by grid position, lowest first.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace RaceManagement.Core.Model.PointSchemes
{
  [Description("Grid Position")]
  public class GridPositionPointsScheme : StandardPointsScheme
  { 
    public override void AssignPoints(IList<ConfirmedResult> result, PointSchemeType type)
    {
      // OrderBy is stable, so equal grid positions keep their input order.
      var order = result.Where(x => x != null).OrderBy(x => x.GridPosition).ToList();
      base.AssignPoints(order, type);
    }
  }
}
