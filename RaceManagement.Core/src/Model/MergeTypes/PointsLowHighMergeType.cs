/*
 * Merges each competitor's session points into one overall figure where a lower score ranks
 * better. BuildResult sorts each competitor's results by points, lowest first, before
 * CalculateDroppedScores separates counted from dropped scores. A switch on MergeOptions reduces
 * the counted scores to a best, average, sum or most recent value. ApplyTiebreaks then works over
 * the materialised rows grouped by class key. The final ordering puts the smallest totals first
 * and the competitors without a total last.
 */
using ObriNo.Core.Extensions;
using RaceManagement.Core.Model.MergeTiebreaks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RaceManagement.Core.Model.MergeTypes
{
    /// <summary>
    /// Points merge in which a smaller total outranks a larger one, as in low-point scoring.
    /// </summary>
    public class PointsLowHighMergeType : MergeTypeBase
    {
        /// <summary>
        /// Produces one MergeResult per competitor key, ordered best first. An option that matches
        /// no case returns an empty list.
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
            // The ascending order handed to CalculateDroppedScores puts the lowest score first
            // among the counted entries used below. The projection is deferred until merged is
            // listed.
            var source = scoresByCompetitor.Select(x =>
            {
                var (counted, dropped) = CalculateDroppedScores(
                    x.OrderBy(r => r.Points),
                    scoresToCount);

                return new
                {
                    x.Key,
                    All = x.ToList(),
                    Counted = counted,
                    Dropped = dropped
                };
            });

            IEnumerable<MergeResult> merged = Enumerable.Empty<MergeResult>();
            switch (option)
            {
                case ObriNo.Core.Enums.MergeOptions.BestScore:
                    {
                        // Uses the first counted score, which is the lowest here. Because Points
                        // is non-nullable, a competitor with nothing counted gets 0 and "0"
                        // instead of null. That 0 counts as a value in the final sort and so ranks
                        // ahead of every positive total.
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

                            // No position is calculated. The operation for the total points is lowest is the best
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
                        // Averages the counted scores and rounds to whole points with midpoints
                        // away from zero: 3 and 4 average 3.5, which becomes 4. Both fields are
                        // null when no score is counted. BestResultSessionSequence is left unset
                        // in this case.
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
                            // A null here marks a competitor with no counted scores; it yields an
                            // empty OverallResult and places the row after all totals. Counted
                            // scores of 2, 5 and 1 sum to 8.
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
                        // Picks the points of the latest counted session by SessionSequence. With
                        // sessions 2 and 4 scoring 7 and 3, the result is 3.
                        // BestResultSessionSequence instead follows the ascending points order.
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

            // Materialising fixes the MergeResult instances, so the Tiebreak values set through
            // the lookup survive into the sort below. A re-enumeration would recreate every row.
            var mergelist = merged.ToList();

            // Competitors are compared for tiebreaks only within the same class and sub class key.
            ApplyTiebreaks(
                mergelist.ToLookup(mr => classKeySelector.Invoke(mr.CompetitorClassCode, mr.CompetitorSubClass)),
                tiebreaks);

            // Ascending points, then Tiebreak. A null OverallPoints sorts after every number here,
            // so competitors with no counted scores come last.
            return mergelist.OrderBy(x => x.OverallPoints.HasValue == false).ThenBy(x => x.OverallPoints).ThenBy(x => x.Tiebreak).ToList();
        }

        /// <summary>
        /// Formats one session entry as its points followed by the ToPosition form of its position
        /// in brackets.
        /// </summary>
        protected override string FormatResult(MergeSessionResult mergeSessionResult)
        {
            return $"{mergeSessionResult.Points} [{mergeSessionResult.Position.ToPosition()}]";
        }
    }
}
