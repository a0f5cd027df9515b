/*
 * Splits a set of tied merge results into ordered sub-groups by comparing each competitor's class
 * positions in the sessions chosen by the application setting. The array from
 * BuildClassPositionArray serves as both the grouping key and, through PositionComparer, the sort
 * key, so competitors whose arrays compare equal stay tied in one group. Each returned tuple keeps
 * its MergeResult and has the class positions appended to its text in brackets.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using RaceManagement.Core.Model.Rules;

namespace RaceManagement.Core.Model.MergeTiebreaks
{
    public class BestClassPositionMergeTiebreak : MergeTiebreakBase
    {
        public override IEnumerable<IReadOnlyCollection<System.Tuple<string, MergeResult>>> ApplyTiebreak(IReadOnlyCollection<System.Tuple<string, MergeResult>> tiedResults, MergeTiebreakApplication application)
        {
            // One comparer instance drives both GroupBy and OrderBy, so it must implement equality
            // and ordering over position arrays that agree with each other.
            var pc = new PositionComparer();
            return tiedResults
                            .Select(x => new
                            {
                                x.Item1, 
                                x.Item2,
                                sr = x.Item2.FilteredSessionResults(application),
                                posns = BuildClassPositionArray(x.Item2.FilteredSessionResults(application))
                            })
                            .GroupBy(x => x.posns, pc)
                            .OrderBy(x => x.Key, pc)
                            .Select(x =>
                                x
                                    .Select(r =>
                                        new
                                        {
                                          tbText = r.Item1,
                                          r.Item2,
                                          r.sr,
                                          Tiebreaker = "[" 
                                                          + string.Join(" ", 
                                                              r.sr.Select(sr => sr.ClassPosition))
                                                          + "]"
                                        })
                                    .ToArray()
                                    .Select(r => new System.Tuple<string, MergeResult>(r.tbText + " " + r.Tiebreaker, r.Item2))
                                    .ToArray()
                            );

        }
    }
}
