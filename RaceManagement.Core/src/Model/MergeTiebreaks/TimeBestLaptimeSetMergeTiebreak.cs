/*
 * Splits a set of tied merge results into ordered groups by when each one's best lap was set. For
 * each tied result it takes the filtered session result holding the smallest best lap time and
 * groups on that result's best lap timestamp. Groups are returned earliest timestamp first. Each
 * returned entry keeps its merge result and has the clock time of the lap appended to its tiebreak
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.MergeTiebreaks
{
    public class TimeBestLaptimeSetMergeTiebreak : MergeTiebreakBase
    {
        public override IEnumerable<IReadOnlyCollection<Tuple<string, MergeResult>>> ApplyTiebreak(
            IReadOnlyCollection<Tuple<string, MergeResult>> tiedResults, MergeTiebreakApplication application)
        {
            // get the session result for each tied result that was the best, then check for each one if the lap time is the same

            ResultComparer comparer = new ResultComparer();
            // Any tied result whose blr ends up null is removed by the Where below, so it appears
            // in no returned group.
            return tiedResults.Select(x =>
                {
                    // Session results without a best lap time are skipped; blr is null when none
                    // remain after the application filter.
                    var blr = x.Item2.FilteredSessionResults(application).Where(r => r.BestLapTime.HasValue)
                        .OrderBy(r => r.BestLapTime).FirstOrDefault();

                    return new
                    {
                        tbText = x.Item1,
                        blr = blr,
                        mr = x.Item2
                    };
                })
                .Where(x => x.blr != null)
                .GroupBy(x => x.blr, comparer).OrderBy(x => x.Key.BestLapTimestamp)
                .Select(x =>
                {
                    // The text for each entry is its existing tiebreak text, a space, then the
                    // formatted lap time.
                    return x.Select(r => Tuple.Create(r.tbText + " " + FormatTiebreak(r.blr), r.mr)).ToArray();
                });
        }

        /// <summary>
        /// Adds the lap's offset from the race start timestamp, taking DoubleValue as seconds, to
        /// RaceStartTime; e.g. start 14:00:00 and offset 95.5 gives 14:01:35.500. Returns an empty
        /// string when either race start value is missing.
        /// </summary>
        private string FormatTiebreak(MergeSessionResult blr)
        {
            string date = string.Empty;
            if (blr.Session.RaceStartTimestamp.HasValue && blr.Session.RaceStartTime.HasValue)
            {
                DateTime t = blr.Session.RaceStartTime.Value;
                date = t.AddSeconds((blr.BestLapTimestamp.Value - blr.Session.RaceStartTimestamp.Value).DoubleValue)
                    .ToString("HH:mm:ss.fff");
            }

            return date;
        }

        /// <summary>
        /// Two results are equal when both lack a best lap timestamp or both have the same one; a
        /// null result never equals anything. The hash uses only the timestamp, which keeps it
        /// consistent with Equals.
        /// </summary>
        private class ResultComparer : IEqualityComparer<MergeSessionResult>
        {
            public bool Equals(MergeSessionResult x, MergeSessionResult y)
            {
                if (x == null || y == null)
                {
                    return false;
                }

                if (x.BestLapTimestamp.HasValue != y.BestLapTimestamp.HasValue)
                {
                    return false;
                }

                if (!x.BestLapTimestamp.HasValue)
                {
                    return true;
                }

                return x.BestLapTimestamp.Value == y.BestLapTimestamp.Value;
            }

            public int GetHashCode(MergeSessionResult obj)
            {
                return obj.BestLapTimestamp.GetHashCode();
            }
        }
    }
}
