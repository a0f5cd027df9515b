/*
 * Orders tied merge results by a countback of their session points, then by their best lap. The
 * points direction comes from the first session's points-by-position table. Each result's
 * countback lists its dropped session points first, then its kept points, each part sorted so the
 * better score comes first. The sequence is grouped on that countback together with the best lap,
 * and the groups are ordered with one of the two points comparers below. Each entry's tiebreak
 * text has the countback and best lap appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.MergeTiebreaks
{
    /// <inheritdoc />
    public class TotalScoreThenCountbackThenBestLapMergeTiebreak : MergeTiebreakBase
    {
        /// <summary>
        /// After the countback comparison, groups with no best lap go last and the rest are ordered
        /// fastest lap first.
        /// </summary>
        public override IEnumerable<IReadOnlyCollection<Tuple<string, MergeResult>>> ApplyTiebreak(
            IReadOnlyCollection<Tuple<string, MergeResult>> tiedResults, MergeTiebreakApplication application)
        {
            // True means lower points are better, which sets both the countback sort direction and
            // which comparer orders the groups.
            bool isLowHigh = DeterminePointsDirection(tiedResults);
            // bl is the smallest best lap over 5 seconds, so laps of 5 seconds or less are
            // ignored; it is null when no lap qualifies.
            return tiedResults.Select(t => new
                {
                    t.Item1,
                    t.Item2,
                    Countback = t.Item2.SessionResults.Where(x => x.Dropped.IsTrue())
                        .ConditionalOrderBy(x => x.Points, isLowHigh)
                        .Concat(t.Item2.SessionResults.Where(x => !x.Dropped.IsTrue())
                            .ConditionalOrderBy(x => x.Points, isLowHigh))
                        .Select(x => Tuple.Create(x.Points, x.Dropped))
                        .ToArray(),
                    bl = t.Item2.SessionResults.Select(x => x.BestLapTime).OrderBy(x => x)
                        .FirstOrDefault(x => x > TimeStamp.FromSeconds(5))
                })
                .Select(x => new
                {
                    Countback = Tuple.Create(x.Countback, x.bl),
                    tbText = x.Item1,
                    mr = x.Item2
                })
                .GroupBy(x => x.Countback)
                .OrderBy(x => x.Key.Item1, isLowHigh ? new AscendingPointsComparer() as IComparer<Tuple<double, bool?>[]> : new DescendingPointsComparer())
                .ThenBy(x => x.Key.Item2 == null ? 1 : 0)
                .ThenBy(x => x.Key.Item2)
                .Select(x => x.Select(r => Tuple.Create(r.tbText + " " + FormatTiebreakText(r.Countback.Item1, r.Countback.Item2), r.mr)).ToArray());
        }

        /// <summary>
        /// Points are padded to two characters and dropped points are put in brackets, then the
        /// best lap follows; e.g. dropped 3 then kept 10 gives "[( 3),10]" plus a space and the
        /// lap.
        /// </summary>
        private string FormatTiebreakText(
            Tuple<double, bool?>[] countback,
            TimeStamp? bestLap)
        {
            return $"[{string.Join(",", countback.Select(r => r.Item2.IsTrue() ? "(" + r.Item1.ToString().PadLeft(2) + ")" : r.Item1.ToString().PadLeft(2)))}] {bestLap}";
        }

        /// <summary>
        /// Needs at least one session result, since First on an empty lookup throws. Uses the first
        /// session id found and takes one points value per distinct position, in ascending position
        /// order.
        /// </summary>
        private bool DeterminePointsDirection(IReadOnlyCollection<Tuple<string, MergeResult>> tiedResults)
        {
            //for the first (out of the tied) session, order by the position and get the points of the first
            var firstSessionPointsByPosition = tiedResults.SelectMany(x => x.Item2.SessionResults)
                .ToLookup(x => x.Session.Id).First().Select(mr => new { Pos = mr.Position, Pts = mr.Points })
                .GroupBy(x => x.Pos).OrderBy(x => x.Key).Select(x => x.First().Pts).ToArray();

            bool lowIsMoreDesirable = false;

            // No positions gives false; one position gives true only if its points are below 2;
            // two positions give true if points rise; three or more give true only if the first
            // three strictly rise. E.g. 1,2,3 gives true and 25,18,15 gives false.
            switch (firstSessionPointsByPosition.Length)
            {
                case 0:
                    break;
                case 1:
                    lowIsMoreDesirable = firstSessionPointsByPosition[0] < 2;
                    break;
                case 2:
                    lowIsMoreDesirable = firstSessionPointsByPosition[0] < firstSessionPointsByPosition[1];
                    break;
                default:
                    lowIsMoreDesirable = firstSessionPointsByPosition[0] < firstSessionPointsByPosition[1]
                                         && firstSessionPointsByPosition[1] < firstSessionPointsByPosition[2];
                    break;
            }

            return lowIsMoreDesirable;
        }
    }

    /// <summary>
    /// Sorts by point counts so that the counts favour low scorers e.g. - {1,2,3} won against {3,3,3}
    /// </summary>
    public class AscendingPointsComparer : IComparer<Tuple<double, bool?>[]>
    {
        /// <summary>
        /// Compares points element by element, lower first, ignoring the dropped flag; e.g. {1,2,3}
        /// against {3,3,3} returns -1 at the first element. If one array runs out while every
        /// compared value matched, the shorter array sorts after the longer.
        /// </summary>
        public int Compare(
            Tuple<double, bool?>[] x,
            Tuple<double, bool?>[] y)
        {
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                if (x.Length <= i)
                {
                    return 1;
                }

                if (y.Length <= i)
                {
                    return -1;
                }

                int c = x[i].Item1.CompareTo(y[i].Item1);

                if (c != 0)
                {
                    return c;
                }
            }

            return 0;
        }
    }

    /// <summary>
    /// This compares lists of points, such that the lists are ordered by the largest numbers first and the collection is ordered by the first item in each collection
    /// </summary>
    public class DescendingPointsComparer : IComparer<Tuple<double, bool?>[]>
    {

        /// <summary>
        /// Compares y against x, so higher points sort first; e.g. {25,18} against {25,15} returns
        /// -1 at the second element. If one array runs out while every compared value matched, the
        /// shorter array sorts before the longer.
        /// </summary>
        public int Compare(
            Tuple<double, bool?>[] x,
            Tuple<double, bool?>[] y)
        {
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                if (x.Length <= i)
                {
                    return -1;
                }

                if (y.Length <= i)
                {
                    return 1;
                }

                int c = y[i].Item1.CompareTo(x[i].Item1);

                if (c != 0)
                {
                    return c;
                }
            }

            return 0;
        }
    }
}
