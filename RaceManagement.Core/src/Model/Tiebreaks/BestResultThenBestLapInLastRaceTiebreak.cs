/*
 * Compares tied competitors by their finishing positions, each sorted best-first and compared
 * index by index. The first difference decides. If they match up to the shorter list, the most
 * recently scheduled heat decides: by best lap when both started, and by grid position when
 * neither did.
 */
using System.Linq;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.Tiebreaks
{
    public class BestResultThenBestLapInLastRaceTiebreak : GridTiebreakBase
    {
        public override string FormatQualificationText(bool isTie, CompetitorHeatResult result, TimeStamp.Precision maxPrecision)
        {
            // The tie text lists every position in ascending order inside brackets, followed by
            // the best lap of the final entry in Results.
            if (isTie)
                return $@"{result.BestPoints} pts{FormatTiebreak(string.Join(",", result.Results.Select(x => x.Position).OrderBy(x => x)))}  {result.Results.Select(r => r).Last().BestLaptime}";
            else
                return result.BestPoints + " pts";
        }
        public override int Compare(CompetitorHeatResult c1, CompetitorHeatResult c2)
        {
            // For example, positions 3,1,2 and 1,4 become [1,2,3] and [1,4]. Index 1 compares 2
            // with 4, so c1 ranks first.
            var listC1 = c1.Results.Select(x => x.Position).OrderBy(x => x).ToList();
            var listC2 = c2.Results.Select(x => x.Position).OrderBy(x => x).ToList();

            // Only the shorter length is walked, so [1,2] against [1,2,5] finds no difference and
            // falls through to the later checks.
            var loopTill = (listC1.Count < listC2.Count) ? listC1.Count : listC2.Count;

            for (var i = 0; i < loopTill; i++)
            {
                if (listC1[i] != listC2[i])
                {
                    return listC1[i].CompareTo(listC2[i]);
                }
            }

            // A competitor with no results ranks after one that has results.
            if (listC1.Count == 0 || listC2.Count == 0)
                return listC2.Count.CompareTo(listC1.Count);

            // The empty-list check above guarantees each competitor has at least one result here.
            // The heat with the latest scheduled start is used.
            var r1 = c1.Results.Select(r => r).OrderBy(x => x.ScheduledStartTime).Last();
            var r2 = c2.Results.Select(r => r).OrderBy(x => x.ScheduledStartTime).Last();

            if (r1.Starter != r2.Starter)
                return r1.Starter.CompareTo(r2.Starter);
            else if(!r1.Starter)
                return r1.GridPosition.CompareTo(r2.GridPosition);
            else
            return r1.BestLaptime.CompareTo(r2.BestLaptime);




        }

        public override string ToString()
        {
            return "Best result then best lap in last race";
        }
    }
}
