/*
 * Breaks ties between merged results using the pair returned by MergeResult.BestRaceTime, which
 * holds a short count and a TimeStamp. Results whose pairs match on both values stay tied in one
 * group. Groups are ordered by the count, highest first, then by the time, lowest first. Each
 * returned tuple keeps its MergeResult, and its text is rebuilt from the original text, the count
 * with an L suffix, and the time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Model.Rules;

namespace RaceManagement.Core.Model.MergeTiebreaks
{
    public class BestRaceTimeMergeTiebreak : MergeTiebreakBase
    {
        public override IEnumerable<IReadOnlyCollection<System.Tuple<string, MergeResult>>> ApplyTiebreak(IReadOnlyCollection<System.Tuple<string, MergeResult>> tiedResults, MergeTiebreakApplication application)
        {
            var tc = new TupleComparer();
            // For example, pairs (12, 10:05), (12, 10:02) and (11, 9:50) come out in the order
            // (12, 10:02), (12, 10:05), (11, 9:50), because a higher count outranks any time.
            return tiedResults
                            .Select(x => new
                            {
                                mr = x, 
                                br = GetBestResult(x.Item2, application)
                            })
                            .GroupBy(x => x.br, tc)
                            .OrderByDescending(x => x.Key.Item1)
                            .ThenBy(x => x.Key.Item2)
                            .Select(x =>
                                x
                                    .Select(r =>
                                        new
                                        {
                                          r.mr,
                                          r.br,
                                          Tiebreaker = string.Format(
                                              "{0} {1}L {2}", 
                                              r.mr.Item1,
                                              r.br.Item1, 
                                              r.br.Item2)
                                        })
                                    .ToArray()
                                    .Select(r => new System.Tuple<string, MergeResult>(
                                        r.Tiebreaker, r.mr.Item2))
                                    .ToArray()
                            );

        }

        /// <summary>
        /// Reads the pair for one result under the current application setting, so the grouping
        /// step gets it through a single call.
        /// </summary>
        private static Tuple<short, TimeStamp> GetBestResult
                (MergeResult mr, MergeTiebreakApplication application)
        {
            return mr.BestRaceTime(application);
        }

        /// <summary>
        /// Two pairs are equal only when their counts match and the TimeStamp == operator holds for
        /// their times. The hash combines both items through Tuple's own GetHashCode.
        /// </summary>
        class TupleComparer : IEqualityComparer<Tuple<short, TimeStamp>>
        {
            public bool Equals(Tuple<short, TimeStamp> x,
                Tuple<short, TimeStamp> y)
            {
                if (x == null || y == null) return false;
                return x.Item1.Equals(y.Item1) && x.Item2 == y.Item2;
            }

            public int GetHashCode(Tuple<short, TimeStamp> obj)
            {
                return obj.GetHashCode();
            }
        }

    }
}
