/*
 * Breaks ties between merged results using each competitor's best lap from the most recent race
 * they started. Competitors with the same lap stay tied in one group, and groups come back fastest
 * lap first. Each returned tuple keeps its MergeResult and has that lap time appended to its text.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using RaceManagement.Core.Model.Rules;

namespace RaceManagement.Core.Model.MergeTiebreaks
{
  public class BestLaptimeInLastRaceMergeTiebreak : MergeTiebreakBase
  {
    public override IEnumerable<IReadOnlyCollection<System.Tuple<string, MergeResult>>> ApplyTiebreak(IReadOnlyCollection<System.Tuple<string, MergeResult>> tiedResults, MergeTiebreakApplication application)
    {
      // Competitors with no qualifying race get a null key and form their own group; the
      // ordering places null keys after any lap time.
      return tiedResults
                    .Select(x =>
                    {
                        // A session counts only if the competitor started it and it has both a
                        // best lap and a race start time. The latest start wins even when an
                        // earlier race had a faster lap: laps of 1:02 in a race starting at 10:00
                        // and 1:05 in one starting at 14:00 give 1:05.
                        return new
                        {
                            x.Item1, 
                            x.Item2,
                            bl = x.Item2
                                  .FilteredSessionResults(application)
                                  .Where(r => r.Starter && r.BestLapTime != null 
                                            && r.Session.RaceStartTime != null)
                                  .OrderByDescending(r => r.Session.RaceStartTime)
                                  .Select(r => r.BestLapTime)
                                  .FirstOrDefault()
                        };
                    })
                    .GroupBy(x => x.bl)
                    .OrderBy(x => x.Key == null)
                    .ThenBy(x => x.Key)
                    .Select(x =>
                        x
                            .Select(r =>
                                new
                                {
                                  tbText = r.Item1,
                                  r.Item2,
                                  Tiebreaker = r.bl.ToString()
                                })
                            .ToArray()
                            .Select(r => new System.Tuple<string, MergeResult>(r.tbText + " " + r.Tiebreaker, r.Item2))
                            .ToArray()
                    );

    }
  }
}
