/*
 * Merges each competitor's session points into one overall figure where a higher score ranks
 * better. BuildResult sorts each competitor's results by points, highest first, and hands them to
 * CalculateDroppedScores to split counted from dropped scores. The chosen MergeOptions value then
 * reduces the counted scores to a best, average, sum or latest value. The merged rows are
 * materialised, passed to ApplyTiebreaks grouped by class key, and finally sorted by points and
 * tiebreak. FormatResult renders a single session entry for display.
 */
using ObriNo.Core.Extensions;
using RaceManagement.Core.Model.MergeTiebreaks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RaceManagement.Core.Model.MergeTypes
{
    /// <summary>
    /// Points merge in which a larger total outranks a smaller one.
    /// </summary>
    public class PointsHighLowMergeType : MergeTypeBase
    {
        /// <summary>
        /// Returns one MergeResult per key in scoresByCompetitor, ordered best first; an option not
        /// matched by the switch leaves the result empty.
        /// </summary>
        protected override IList<MergeResult> BuildResult(
            ILookup<Grouping,
            MergeSessionResult> scoresByCompetitor,
            ObriNo.Core.Enums.MergeGrouping grouping,
            ObriNo.Core.Enums.MergeOptions option,
            IReadOnlyCollection<MergeTiebreak> tiebreaks,
            ObriNo.Core.Enums.GridOption bestLaptimeOption,
            int scoresToCount,
            ObriNo.Core.Model.TimeStamp.Precision maxPrecision,
            System.Func<EventCompetitor, bool> groupFilter,
            System.Func<string, string, string> classKeySelector)
        {
            // The descending sort is what makes the first counted entry the highest one further
            // down. The query is lazy and runs only when merged is turned into a list.
            var source = scoresByCompetitor.Select(x =>
            {
                var (counted, dropped) = CalculateDroppedScores(
                    x.OrderByDescending(r => r.Points),
                    scoresToCount);

                return new
                {
                    x.Key,
                    All = x.ToList(),
                    Dropped = dropped,
                    Counted = counted
                };
            });

            IEnumerable<MergeResult> merged = Enumerable.Empty<MergeResult>();
            switch (option)
            {
                case ObriNo.Core.Enums.MergeOptions.BestScore:
                    {
                        // Takes the first counted score, which is the highest because of the
                        // descending sort. Points is a plain number, so with nothing counted
                        // FirstOrDefault yields 0 and OverallResult becomes "0", not null.
                        merged = source.Select(x => new MergeResult
                        {
                            EventCompetitor = x.Key.EventCompetitor,
                            CompetitorNumber = x.Key.Number,
                            CompetitorName = x.Key.Name,
                            ResultsNickname = x.Key.ResultsNickname,
                            CompetitorClassCode = x.Key.ClassCode,
                            CompetitorSubClass = x.Key.SubClass,
                            SessionResults = x.All,

                            OverallPoints = x.Counted
                                .Select(r => r.Points)
                                .FirstOrDefault(),

                            // No position is calculated. The operation for the total points is highest is the best
                            OverallResult = x.Counted
                                .Select(r => r.Points)
                                .FirstOrDefault()
                                .ToString(),

                            BestResultSessionSequence = x.Counted
                                .Select(r => r.SessionSequence)
                                .FirstOrDefault()
                        });

                        break;
                    }

                case ObriNo.Core.Enums.MergeOptions.Average:
                    {
                        // Rounds the mean to a whole number, with halves going away from zero: 10
                        // and 11 give 10.5, which becomes 11, while 10, 10 and 11 give 10.33,
                        // which becomes 10. With nothing counted both fields stay null, and
                        // BestResultSessionSequence is not set.
                        merged = source.Select(x => new MergeResult
                        {
                            EventCompetitor = x.Key.EventCompetitor,
                            CompetitorNumber = x.Key.Number,
                            CompetitorName = x.Key.Name,
                            ResultsNickname = x.Key.ResultsNickname,
                            CompetitorClassCode = x.Key.ClassCode,
                            CompetitorSubClass = x.Key.SubClass,
                            SessionResults = x.All,

                            OverallPoints = x.Counted.Any() == false
                                ? null
                                : Math.Round(x.Counted.Average(r => r.Points), 0, MidpointRounding.AwayFromZero),

                            OverallResult = x.Counted.Any() == false
                                ? null
                                : Math.Round(x.Counted.Average(r => r.Points), 0, MidpointRounding.AwayFromZero).ToString()
                        });

                        break;
                    }


                case ObriNo.Core.Enums.MergeOptions.Sum:
                    {
                        merged = source.Select(x =>
                        {
                            // Stays null when nothing is counted, so OverallResult is "" rather
                            // than "0". For example, counted scores of 25, 18 and 15 give 58 and
                            // "58".
                            double? overallpoints = null;

                            if (x.Counted.Any())
                            {
                                overallpoints = x.Counted.Sum(s => s.Points);
                            }

                            return new MergeResult
                            {
                                EventCompetitor = x.Key.EventCompetitor,
                                CompetitorNumber = x.Key.Number,
                                CompetitorName = x.Key.Name,
                                ResultsNickname = x.Key.ResultsNickname,
                                CompetitorClassCode = x.Key.ClassCode,
                                CompetitorSubClass = x.Key.SubClass,
                                SessionResults = x.All,

                                OverallPoints = overallpoints,
                                OverallResult = (overallpoints.HasValue == false) ? "" : overallpoints.ToString()
                            };
                        });

                        break;
                    }

                case ObriNo.Core.Enums.MergeOptions.LastScore:
                    {
                        // Reports the points from the highest SessionSequence. For sessions 1 and
                        // 3 scoring 20 and 12, the result is 12. BestResultSessionSequence still
                        // comes from the first counted entry in points order.
                        merged = source.Select(x => new MergeResult
                        {
                            EventCompetitor = x.Key.EventCompetitor,
                            CompetitorNumber = x.Key.Number,
                            CompetitorName = x.Key.Name,
                            ResultsNickname = x.Key.ResultsNickname,
                            CompetitorClassCode = x.Key.ClassCode,
                            CompetitorSubClass = x.Key.SubClass,
                            SessionResults = x.All,

                            OverallPoints = x.Counted
                                .OrderByDescending(r => r.SessionSequence)
                                .Select(r => r.Points)
                                .FirstOrDefault(),

                            // No position is calculated.
                            OverallResult = x.Counted
                                .OrderByDescending(r => r.SessionSequence)
                                .Select(r => r.Points)
                                .FirstOrDefault()
                                .ToString(),


                            BestResultSessionSequence = x.Counted
                                .Select(r => r.SessionSequence)
                                .FirstOrDefault()
                        });

                        break;
                    }
            }

            // Builds the MergeResult objects once, so ApplyTiebreaks and the final sort work on
            // the same instances. Enumerating merged a second time would construct new objects
            // without tiebreak values.
            var mergelist = merged.ToList();

            // Tiebreaks are resolved within each group sharing the key that classKeySelector
            // builds from class code and sub class.
            ApplyTiebreaks(
                mergelist.ToLookup(mr => classKeySelector.Invoke(mr.CompetitorClassCode, mr.CompetitorSubClass)),
                tiebreaks);

            // Sorts highest points first and breaks ties by ascending Tiebreak. With the default
            // nullable comparison, null points sort below every number and so end up last.
            return mergelist.OrderByDescending(x => x.OverallPoints).ThenBy(x => x.Tiebreak).ToList();
        }

        /// <summary>
        /// Shows the session's points followed by its position, rendered through ToPosition, in
        /// square brackets.
        /// </summary>
        protected override string FormatResult(MergeSessionResult mergeSessionResult)
        {
            return $"{mergeSessionResult.Points} [{mergeSessionResult.Position.ToPosition()}]";
        }
    }
}
