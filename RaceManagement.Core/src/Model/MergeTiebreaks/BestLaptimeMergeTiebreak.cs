/*
 * Breaks ties between merged results on each competitor's single fastest lap across all sessions
 * chosen by the application setting. Equal laps stay tied in one group, and groups are returned
 * fastest first. The session code where the lap was set appears in the text but plays no part in
 * grouping or ordering.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using RaceManagement.Core.Model.Rules;

namespace RaceManagement.Core.Model.MergeTiebreaks
{
  public class BestLaptimeMergeTiebreak : MergeTiebreakBase
  {
    public override IEnumerable<IReadOnlyCollection<System.Tuple<string, MergeResult>>> ApplyTiebreak(IReadOnlyCollection<System.Tuple<string, MergeResult>> tiedResults, MergeTiebreakApplication application)
    {
      // Laps that are null or not above TimeStamp.Zero are dropped before the minimum is taken, so
      // a competitor with only such laps gets no lap and lands in the last group.
      return tiedResults
                    .Select(x =>
                    {
                        // A null best lap groups together and sorts last, behind every real lap
                        // time.
                        return new
                        {
                            tbText = x.Item1, 
                            mr = x.Item2,
                            bli = x.Item2
                                  .FilteredSessionResults(application)
                                  .Where(r => r.BestLapTime != null && r.BestLapTime > TimeStamp.Zero)
                                  .OrderBy(r => r.BestLapTime)
                                  .Select(r => new { bl = r.BestLapTime, sc = r.SessionCode })
                                  .FirstOrDefault()
                        };
                    })
                    .GroupBy(x => x.bli?.bl)
                    .OrderBy(x => x.Key == null)
                    .ThenBy(x => x.Key)
                    .Select(x =>
                        x
                            .Select(r => new System.Tuple<string, MergeResult>(
                                string.Format("{0} {1}  {2}", r.tbText, r.bli?.bl, r.bli?.sc).Trim(), r.mr))
                            .ToArray()
                    );

    }
  }
}
