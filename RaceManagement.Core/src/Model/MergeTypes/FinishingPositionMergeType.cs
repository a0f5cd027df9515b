/*
 * Ranks competitors by their finishing positions across merged sessions. Each competitor's session
 * results are sorted best-first (lowest position), split into counted and dropped sets, and
 * reduced to one overall score according to the merge option. Tiebreaks are then applied within
 * class groups, and the list is sorted by overall score and then by tiebreak.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using static ObriNo.Core.Model.TimeStamp;
using RaceManagement.Core.Model.MergeTiebreaks;

namespace RaceManagement.Core.Model.MergeTypes
{
    /// <summary>
    /// This merge type ranks the competitors on their finishing 
    /// positions.
    /// </summary>
    public class FinishingPositionMergeType : MergeTypeBase
    {
        protected override IList<MergeResult> BuildResult(ILookup<Grouping, MergeSessionResult> scoresByCompetitor,
            MergeGrouping grouping, MergeOptions option, IReadOnlyCollection<MergeTiebreak> tiebreaks,
            GridOption bestLaptimeOption, int scoresToCount, Precision maxPrecision,
            Func<EventCompetitor, bool> groupFilter, Func<string, string, string> classKeySelector)
        {
            // Each competitor's results are kept both in their original order and sorted ascending
            // by position, so that Take and Skip below always keep the best finishes.
            var q = from x in scoresByCompetitor select new { x.Key, Results = x.ToList(), OrderedResults = x.OrderBy(r => r.Position).ToList() };

            IEnumerable<MergeResult> mergeResults = Enumerable.Empty<MergeResult>();
            // A scoresToCount of zero means every result counts: 0 becomes Int32.MaxValue, so Take
            // keeps all results and Skip drops none.
            var toCount = scoresToCount == 0 ? System.Int32.MaxValue : scoresToCount;

            // For any option other than the three handled here, mergeResults stays empty and an
            // empty list is returned.
            switch (option)
            {
                // Only the single best finish counts. For example, positions 3, 1, 5 give counted
                // [1], dropped [3, 5] and an overall position of 1.
                case MergeOptions.BestScore:
                    mergeResults = from x in q select new
                    {
                        x.Key,
                        counted = x.OrderedResults.Take(1).Select(MarkAsCounted).ToList(),
                        dropped = x.OrderedResults.Skip(1).Select(MarkAsDropped).ToList()
                    } into y
                    select new MergeResult
                    {
                        EventCompetitor = y.Key.EventCompetitor,
                        CompetitorNumber = y.Key.Number,
                        CompetitorName = y.Key.Name,
                        ResultsNickname = y.Key.ResultsNickname,
                        CompetitorClassCode = y.Key.ClassCode,
                        CompetitorSubClass = y.Key.SubClass,
                        SessionResults = Enumerable.Concat(y.counted, y.dropped).ToList(),
                        OverallPosition = y.counted.Select(r => r.Position).FirstOrDefault(),
                        OverallResult = y.counted.Select(r => r.Position).FirstOrDefault().ToString(),
                        BestResultSessionSequence = y.counted.Select(r => r.SessionSequence).FirstOrDefault()
                    };
                    break;

                // Averages the best toCount positions. For example, positions 2, 4, 7 with
                // scoresToCount 2 count [2, 4], drop [7] and give an overall value of 3.
                case MergeOptions.Average:
                    mergeResults = from x in q select new { x.Key, counted = x.OrderedResults.Take(toCount).Select(MarkAsCounted).ToList(), dropped = x.OrderedResults.Skip(toCount).Select(MarkAsDropped).ToList() } into y
                    select new MergeResult
                    {
                        EventCompetitor = y.Key.EventCompetitor,
                        CompetitorNumber = y.Key.Number,
                        CompetitorName = y.Key.Name,
                        ResultsNickname = y.Key.ResultsNickname,
                        CompetitorClassCode = y.Key.ClassCode,
                        CompetitorSubClass = y.Key.SubClass,
                        SessionResults = Enumerable.Concat(y.counted, y.dropped).ToList(),
                        OverallPosition = y.counted.Average(r => r.Position),
                        OverallResult = y.counted.Average(r => r.Position).ToString()
                    };
                    break;
                // Sums the best toCount positions. For example, positions 2, 4, 7 with
                // scoresToCount 2 give 2 + 4 = 6, so a lower total ranks higher.
                case MergeOptions.Sum:
                    mergeResults = from x in q select new { x.Key, counted = x.OrderedResults.Take(toCount).Select(MarkAsCounted).ToList(), dropped = x.OrderedResults.Skip(toCount).Select(MarkAsDropped).ToList() }
                    into y
                    select new MergeResult
                    {
                        EventCompetitor = y.Key.EventCompetitor,
                        CompetitorNumber = y.Key.Number,
                        CompetitorName = y.Key.Name,
                        ResultsNickname = y.Key.ResultsNickname,
                        CompetitorClassCode = y.Key.ClassCode,
                        CompetitorSubClass = y.Key.SubClass,
                        SessionResults = Enumerable.Concat(y.counted, y.dropped).ToList(),
                        OverallPosition = y.counted.Sum(r => r.Position),
                        OverallResult = y.counted.Sum(r => r.Position).ToString()
                    };
                    break;
            }

            // The results are materialised first so that tiebreaks modify the same MergeResult
            // objects that are then sorted. Re-enumerating the deferred query would create new
            // objects without tiebreak values.
            var mrs = mergeResults.ToList();
            // Tiebreaks are resolved only among competitors that share the key classKeySelector
            // builds from class code and subclass.
            ApplyTiebreaks(mrs.ToLookup(mr => classKeySelector(mr.CompetitorClassCode, mr.CompetitorSubClass)), tiebreaks);
            // A lower overall value ranks first, and Tiebreak orders competitors whose overall
            // values are equal.
            return mrs.OrderBy(x => x.OverallPosition).ThenBy(x => x.Tiebreak).ToList();

        }

        /// <summary>
        /// An excluded result shows its exclusion code, or "EX" when it has none. Any other result
        /// shows its position number.
        /// </summary>
        protected override string FormatResult(MergeSessionResult mergeSessionResult)
        {
            if (mergeSessionResult.Excluded) return mergeSessionResult.ExclusionCode ?? "EX";
            return mergeSessionResult.Position.ToString();
        }
    }
}
