/*
 * Splits tied merge results into ordered sub-groups by comparing each competitor's overall
 * finishing positions in the sessions chosen by the application setting. The array from
 * BuildPositionArray serves as both the grouping key and, through PositionComparer, the sort key,
 * so competitors whose arrays compare equal remain tied together. Each returned tuple keeps its
 * MergeResult and has the positions appended to its text in brackets.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using RaceManagement.Core.Model.Rules;

namespace RaceManagement.Core.Model.MergeTiebreaks
{
    public class BestPositionMergeTiebreak : MergeTiebreakBase
    {
        public override IEnumerable<IReadOnlyCollection<System.Tuple<string, MergeResult>>> ApplyTiebreak(IReadOnlyCollection<System.Tuple<string, MergeResult>> tiedResults, MergeTiebreakApplication application)
        {
            // One comparer drives both GroupBy and OrderBy, so its equality and ordering over
            // position arrays must agree.
            var pc = new PositionComparer();
            // Groups are yielded lazily in key order, and each is turned into an array. The
            // bracketed text, such as [2 5], is built from the filtered results themselves, not
            // from the key array.
            return tiedResults
                            .Select(x => new
                            {
                                x.Item1, 
                                x.Item2,
                                sr = x.Item2.FilteredSessionResults(application),
                                posns = BuildPositionArray(x.Item2.FilteredSessionResults(application))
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
                                          Tiebreaker = "[" + string.Join(" ", 
                                                                          r.sr.Select(sr => sr.Position)) + "]"
                                        })
                                    .ToArray()
                                    .Select(r => new System.Tuple<string, MergeResult>(r.tbText + " " + r.Tiebreaker, r.Item2))
                                    .ToArray()
                            );

        }
    }
}
