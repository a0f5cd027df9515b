/*
 * Ranks competitors across merged sessions by championship points. Each per-session score takes
 * its Points from ChampPoints, whether it comes from a confirmed session result or from an earlier
 * merge's result, so merges can feed later merges. BuildResult orders each competitor's scores
 * highest first and splits them into counted and dropped with CalculateDroppedScores. It then
 * reduces the counted scores by the chosen option: best, average, sum or last. Tiebreaks are
 * applied within each class key before the final sort, and FormatResult renders each per-session
 * score.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using RaceManagement.Core.Model.MergeTiebreaks;

namespace RaceManagement.Core.Model.MergeTypes
{
	/// <summary>
	/// Merges sessions by championship points, highest first.
	/// </summary>
	public class ChampPointsHighLowMergeType : MergeTypeBase
	{
		/// <summary>
		/// Builds a per-session score from a confirmed result, replacing the base Points with
		/// championship points so that ordering, drops and aggregation all work on them.
		/// </summary>
		protected override MergeSessionResult CreateMergeSessionResult(MergeSourceSession sourceSession, ConfirmedResult confirmedResult, int classPosition)
		{
			var msr = base.CreateMergeSessionResult(sourceSession, confirmedResult, classPosition);
			msr.Points = confirmedResult.ChampPoints;
			return msr;
		}

		/// <summary>
		/// Builds a per-session score from a previous merge's result, carrying its championship
		/// points so a merge of merges ranks on the same scale.
		/// </summary>
		protected override MergeSessionResult CreateMergeSessionResult(Merge merge, int sequence, MergeResult mergeResult, int classPosition)
		{
			var msr = base.CreateMergeSessionResult(merge, sequence, mergeResult, classPosition);
			msr.Points = mergeResult.ChampPoints;
			return msr;
		}

		protected override IList<MergeResult> BuildResult(
			ILookup<Grouping, MergeSessionResult> scoresByCompetitor,
			MergeGrouping grouping,
			MergeOptions option,
			IReadOnlyCollection<MergeTiebreak> tiebreaks,
			GridOption bestLaptimeOption,
			int scoresToCount,
			TimeStamp.Precision maxPrecision,
			System.Func<EventCompetitor, bool> groupFilter,
			System.Func<string, string, string> classKeySelector)
		{
			// SessionResults keeps every score, dropped ones included, while only Counted feeds
			// the aggregates. This query is deferred and runs when mergeResults is materialised.
			var scoresByCompetitorWithDrops = scoresByCompetitor.Select(x =>
			{
				// Scores are sorted highest first before drops, so the counted set keeps the best
				// points.
				var (counted, dropped) = CalculateDroppedScores(x.OrderByDescending(r => r.Points), scoresToCount);
				return new
				{
					x.Key,
					SessionResults = x.ToList(),
					DroppedResults = dropped,
					Counted = counted
				};
			});

			// If option matches none of the cases, this empty list stays and an empty ranking is
			// returned.
			IEnumerable<MergeResult> mergeResults = new List<MergeResult>();
			switch (option)
			{
				case MergeOptions.BestScore:
					// This takes only the top counted score, not a mean, and yields 0 when nothing
					// is counted.
					mergeResults = scoresByCompetitorWithDrops.Select(x => new MergeResult
					{
						EventCompetitor = x.Key.EventCompetitor,
						CompetitorNumber = x.Key.Number,
						CompetitorName = x.Key.Name,
						ResultsNickname = x.Key.ResultsNickname,
						CompetitorClassCode = x.Key.ClassCode,
						CompetitorSubClass = x.Key.SubClass,
						SessionResults = x.SessionResults,
						OverallPoints = x.Counted.Select(r => r.Points).FirstOrDefault(),
						OverallResult = x.Counted.Select(r => r.Points).FirstOrDefault().ToString(),
						BestResultSessionSequence = x.Counted.Select(r => r.SessionSequence).FirstOrDefault()
					});
					break;
				case MergeOptions.Average:
					// The counted points are averaged and rounded half away from zero, so 10 and
					// 11 give 10.5, which becomes 11. The result is null when nothing is counted,
					// and BestResultSessionSequence is left unset.
					mergeResults = scoresByCompetitorWithDrops.Select(x => new MergeResult
					{
						EventCompetitor = x.Key.EventCompetitor,
						CompetitorNumber = x.Key.Number,
						CompetitorName = x.Key.Name,
						ResultsNickname = x.Key.ResultsNickname,
						CompetitorClassCode = x.Key.ClassCode,
						CompetitorSubClass = x.Key.SubClass,
						SessionResults = x.SessionResults,
						OverallPoints = x.Counted.Any() ? System.Math.Round(x.Counted.Average(r => r.Points), 0, System.MidpointRounding.AwayFromZero) : (double?)null,
						OverallResult = x.Counted.Any() ? System.Math.Round(x.Counted.Average(r => r.Points), 0, System.MidpointRounding.AwayFromZero).ToString() : null
					});
					break;
				case MergeOptions.Sum:
					mergeResults = scoresByCompetitorWithDrops.Select(x =>
					{
						// Null when nothing is counted, so the result text is empty rather than
						// "0".
						var aggregate = x.Counted.Any() ? x.Counted.Sum(s => s.Points) : (double?)null;
						return new MergeResult
						{
							EventCompetitor = x.Key.EventCompetitor,
							CompetitorNumber = x.Key.Number,
							CompetitorName = x.Key.Name,
							ResultsNickname = x.Key.ResultsNickname,
							CompetitorClassCode = x.Key.ClassCode,
							CompetitorSubClass = x.Key.SubClass,
							SessionResults = x.SessionResults,
							OverallPoints = aggregate,
							OverallResult = aggregate == null ? "" : aggregate.ToString(),
						};
					});
					break;
				case MergeOptions.LastScore:
					// Takes the counted score with the highest session sequence, so points 20 at
					// sequence 1 and 5 at sequence 3 give 5. BestResultSessionSequence still comes
					// from the highest-points counted score.
					mergeResults = scoresByCompetitorWithDrops.Select(x => new MergeResult
					{
						EventCompetitor = x.Key.EventCompetitor,
						CompetitorNumber = x.Key.Number,
						CompetitorName = x.Key.Name,
						ResultsNickname = x.Key.ResultsNickname,
						CompetitorClassCode = x.Key.ClassCode,
						CompetitorSubClass = x.Key.SubClass,
						SessionResults = x.SessionResults,
						OverallPoints = x.Counted.OrderByDescending(r => r.SessionSequence).Select(r => r.Points).FirstOrDefault(),
						OverallResult = x.Counted.OrderByDescending(r => r.SessionSequence).Select(r => r.Points).FirstOrDefault().ToString(),
						BestResultSessionSequence = x.Counted.Select(r => r.SessionSequence).FirstOrDefault()
					});
					break;
			}

			// The list is materialised once so the Tiebreak values set by ApplyTiebreaks stay on
			// the objects being sorted. Re-enumerating the deferred query would build new
			// MergeResult objects without them.
			var mergeResultsList = mergeResults.ToList();

			// Tiebreaks are worked out per class key before the final sort uses them.
			this.ApplyTiebreaks(mergeResultsList.ToLookup(mr => classKeySelector(mr.CompetitorClassCode, mr.CompetitorSubClass)), tiebreaks);
			// Higher points first; ties fall to the lower tiebreak value, and null points sort
			// last.
			return mergeResultsList.OrderByDescending(x => x.OverallPoints).ThenBy(x => x.Tiebreak).ToList();
		}

		protected override string FormatResult(MergeSessionResult mergeSessionResult)
		{
			// Shows the points followed by the position, formatted by ToPosition, in square
			// brackets.
			return $"{mergeSessionResult.Points} [{mergeSessionResult.Position.ToPosition()}]";
		}
	}
}
