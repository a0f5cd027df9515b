/*
 * Builds a combined qualifying classification from the session's qualifying sessions. It keeps
 * only those with a confirmed result and a practice-type session type, and takes each competitor's
 * best confirmed result across them. SortRunningOrder, inherited from Practice, is then called on
 * the list. The loop numbers positions and fills in gaps in the order the list has after that
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.SessionTypes
{
    public class CombinedQualifying : Practice
    {

        public override IList<CompetitorInfo> CalculateCurrentResult(Session session, bool excludeAdjustments, TimeStamp? fromTime, TimeStamp? toTime, IDictionary<string, TimeStamp> records, TimeSpan arriveAndDriveDelay, bool isLive)
        {
            // Only confirmed practice-type sessions count; removed competitors and unmatched
            // transponders are dropped.
            List<CompetitorInfo> result = session.QualifyingSessions
                .Where(s => s.Status == RaceStatus.ResultConfirmed && s.SessionType is Practice)
                .SelectMany(s => s.ConfirmedResults)
                .Where(cr => cr?.RaceCompetitor != null && !cr.RaceCompetitor.Removed)
                .GroupBy(cr => cr.RaceCompetitor.EventCompetitorId, v => v)
                .Select(g => g.OrderBy(x => x.BestLapTime == TimeStamp.Zero).ThenBy(x => x.BestLapTime).First())
                .Select(x => new CompetitorInfo(x.RaceCompetitor, excludeAdjustments)
                {
                    BestLaptime = x.BestLapTime,
                    BestLapNumber = x.BestLapNumber,
                    BestLapTimestamp = x.BestLapTimestamp,
                    RaceTime = x.RaceTime,
                    NumberOfLaps = x.Laps,
                    Seen = x.Starter,

                })
                .ToList();

            SortRunningOrder(result);

            for (int i = 0; i < result.Count; i++)
            {
                result[i].Position = i + 1;
                // Behind is measured from the leader and Gap from the car directly ahead. The
                // leader gets empty strings for both.
                result[i].Behind = i == 0 ? string.Empty : FormatGap(result[0], result[i], session.MaxPrecision, false);
                result[i].Gap = i == 0 ? string.Empty : FormatGap(result[i - 1], result[i], session.MaxPrecision, false);
            }

            return result;
        }
    }
}
