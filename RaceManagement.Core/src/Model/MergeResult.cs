/*
 * Holds a competitor's combined standing in a merge, with one MergeSessionResult row for each
 * session or nested merge that feeds it. MergeResult reads those rows to work out best position,
 * best lap time and best race time, and to lay out a breakdown keyed by sequence. Each row takes
 * its own figures from the session's confirmed results. For a nested merge, it takes them from
 * that merge's results instead, so race-time lookups recurse down through merges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model
{
	public class MergeResult : IEntity
	{
		public MergeResult()
		{
			
		}

		public virtual int Id { get; set; }
		public virtual int Position { get; set; }

		public virtual int ClassPosition { get; set; }

		public virtual EventCompetitor EventCompetitor { get; set; }

		/// <summary>
		/// Reads 0 when no competitor is attached.
		/// </summary>
		public virtual int EventCompetitorId { get { return EventCompetitor?.Id ?? 0; } }

		public virtual string CompetitorNumber { get; set; }
		public virtual string ResultsNickname { get; set; }
		public virtual string CompetitorName { get; set; }
		public virtual string CompetitorClassCode { get; set; }
		public virtual string CompetitorSubClass { get; set; }
		public virtual short? OverallLaps { get; set; }
		public virtual TimeStamp? OverallRaceTime { get; set; }
		public virtual TimeStamp? OverallLaptime { get; set; }
		public virtual int? BestResultSessionSequence { get; set; }
		public virtual double OverallPosition { get; set; }
		public virtual double? OverallPoints { get; set; }
		public virtual int Weighting { get; set; }
		public virtual string OverallResult { get; set; }
		public virtual IList<MergeSessionResult> SessionResults { get; set; }
		public virtual int Tiebreak { get; set; }
		public virtual string TiebreakText { get; set; }
		public virtual double OriginalHeatPoints { get; set; }
		/// <summary>
		/// An adjusted value, when set, replaces the original. With original 12 and adjusted 10
		/// this returns 10; with the adjustment null it returns 12.
		/// </summary>
		public virtual double HeatPoints { get { return AdjustedHeatPoints ?? OriginalHeatPoints; } }
		public virtual double OriginalChampPoints { get; set; }
		/// <summary>
		/// Uses the same override rule as HeatPoints, applied to championship points.
		/// </summary>
		public virtual double ChampPoints { get { return AdjustedChampPoints ?? OriginalChampPoints; } }
		
		public virtual String Group { get; set; }
		public virtual string GroupPositionCode { get; set; }
		
		/// <summary>
		/// Orders by descending scheduled start, so this returns the latest session. Returns null
		/// when there are no session rows; rows with no Session are skipped.
		/// </summary>
		public virtual Session LastSession { get { return SessionResults.Where(s => s.Session != null).OrderByDescending(s => s.Session.ScheduledStartTime).Select(s => s.Session).FirstOrDefault(); } }

		public virtual double? AdjustedHeatPoints { get; set; }
		
		public virtual double? AdjustedChampPoints { get; set; }
		
		public virtual string Comment { get; set; }
		
		/// <summary>
		/// Keys session rows by their session sequence, so rows that share a sequence stay
		/// together. It then adds each merge row under its own key, placed after the highest
		/// session key.
		/// </summary>
		public virtual IDictionary<int, IEnumerable<MergeSessionResult>> BuildBreakdown()
		{
			var breakdown = SessionResults
				.Where(r => r.Session != null)
				.ToLookup(r => r.SessionSequence)
				.ToDictionary(x => x.Key, x => x.AsEnumerable());

			// With session sequences 1 and 2 the offset is 3, so two merge rows, taken in
			// SessionSequence order, land at keys 3 and 4. With no session rows the merge keys
			// start at 1.
			var mergeOffset = breakdown.Any() ? breakdown.Max(x => x.Key) + 1 : 1;
			var mergeResults = SessionResults
				.Where(r => r.Merge != null)
				.OrderBy(r => r.SessionSequence)
				.Select((r, ix) => new {r, ix})
				.ToDictionary(x => x.ix + mergeOffset, x => x.r);
			foreach (var mergeResult in mergeResults)
			{
				breakdown[mergeResult.Key] = new List<MergeSessionResult> { mergeResult.Value };
			}

			return breakdown;
		}
		
		public virtual short BestPosition
		{
			get
			{
				// Takes the lowest non-null position over all rows, so a 1 beats a 3. When no row
				// has a position, the default 0 is returned.
				return SessionResults
					.Select(x => x.BestPosition)
					.Where(x => x.HasValue)
					.Select(x => x.Value)
					.OrderBy(x => x)
					.FirstOrDefault();
			}
		}
		/// <summary>
		/// Skips excluded rows and lap times that are missing or not above zero. Yields null when
		/// SessionResults is null or no row qualifies.
		/// </summary>
		public virtual TimeStamp? BestLapTime => 
			SessionResults?.Where(r => !r.Excluded && r.BestLapTime != null && r.BestLapTime > TimeStamp.Zero)
				.Select(r => r.BestLapTime)
				.OrderBy(x => x)
				.FirstOrDefault();

		public virtual Boolean IsMember => EventCompetitor != null && EventCompetitor.IsMember;
		
		/// <summary>
		/// Compares (laps, time) pairs with more laps winning first, so (10, 5:00) beats (9, 4:00).
		/// Equal laps fall to the shorter time. Returns null when no row gives a pair.
		/// </summary>
		public virtual Tuple<short, TimeStamp> BestRaceTime(MergeTiebreakApplication application)
		{
			return FilteredSessionResults(application)
				.Select(x => x.BestRaceTime(application))
				.Where(x => x != null)
				.OrderByDescending(x => x.Item1).ThenBy(x => x.Item2)  // longest distance, then quickest time
				.FirstOrDefault();
		}
		
		/// <summary>
		/// A row passes if it is dropped and Dropped is requested, or not dropped and NotDropped is
		/// requested. With both flags every row passes; with neither, none do.
		/// </summary>
		public virtual IEnumerable<MergeSessionResult> FilteredSessionResults(MergeTiebreakApplication application)
		{
			return SessionResults
				.Where(sr =>
					  (application.HasFlag(MergeTiebreakApplication.Dropped) && sr.Dropped.IsTrue())
					|| (application.HasFlag(MergeTiebreakApplication.NotDropped) && !sr.Dropped.IsTrue())
				)
				.ToList();
		}
	}
}
namespace RaceManagement.Core.Model
{
	public class MergeSessionResult : IEntity
	{

		public virtual int Id { get; set; }
		public virtual Session Session { get; set; }
		public virtual int SessionSequence { get; set; }
		public virtual string SessionCode { get; set; }
		public virtual Merge Merge { get; set; }
		public virtual EventCompetitor EventCompetitor { get; set; }
		public virtual short Position { get; set; }
		public virtual short ClassPosition { get; set; }
		public virtual TimeStamp? RaceTime { get; set; }
		public virtual short NumberOfLaps { get; set; }
		public virtual TimeStamp? BestLapTime { get; set; }
		public virtual TimeStamp? BestLapTimestamp { get; set; }
		
		public virtual TimeStamp? SecondBestLapTime { get; set; }
		
		public virtual Boolean Starter { get; set; }
		public virtual Boolean Excluded { get; set; }
		public virtual String ExclusionCode { get; set; }
		public virtual Boolean MustCountScore { get; set; }
		public virtual Double Points { get; set; }
		public virtual Boolean? Dropped { get; set; }
		
		public virtual short? BestPosition
		{
			get
			{
				// A session row takes the competitor's position from the session's confirmed
				// results, or null when the competitor is not among them.
				if (Session != null)
				{
					return Session.ConfirmedResults
						.FirstOrDefault(x => x != null && x.EventCompetitorId == EventCompetitor.Id)?.Position;
				}

				return Merge?.Results.Where(x => x.EventCompetitorId == EventCompetitor.Id)
					.Select(x => (short)x.Position).FirstOrDefault();
			}
		}

		public virtual Tuple<short, TimeStamp> BestRaceTime(MergeTiebreakApplication application)
		{
			// A session row yields the confirmed laps and race time. A merge row defers to the
			// competitor's result in that merge under the same filter, so nested merges are
			// followed down.
			if (Session != null)
			{
				var result = Session.ConfirmedResults
					.FirstOrDefault(x => x != null && x.EventCompetitorId == EventCompetitor.Id);
				return result != null ? Tuple.Create(result.Laps, result.RaceTime) : null;
			}

			return Merge?.Results.Where(x => x.EventCompetitorId == EventCompetitor.Id)
				.Select(x => x.BestRaceTime(application))
				.FirstOrDefault();
		}
	}
}
