/*
 * Builds a best-lap leaderboard from confirmed results with an NHibernate LINQ query. Optional
 * class, subclass and track filters narrow the query, which is sorted by fastest lap. Rows are
 * read in batches and merged by a competitor key so each competitor appears once with their
 * fastest lap. The merged list is then cut to maxRows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Queries
{
	public static class BestLaptimeQueries
	{
		/// <summary>
		/// Lower bound for the date window; any earlier fromDate is clamped up to it.
		/// </summary>
		private static readonly DateTime MinDate = new DateTime(2000, 1, 1);

		public static IEnumerable<Contracts.Dto.BestLaptimeInfo> GetBestLaptimes (
			this IReadOnlySession nhSession,
			int? classId,
			string subClassCode,
			int? trackId,
			DateTime fromDate,
			DateTime toDate,
			int maxRows)
		{
			// For example, a fromDate of 1990-05-01 becomes 2000-01-01, while 2015-03-01 is kept.
			var adjustedFromDate = fromDate > MinDate ? fromDate : MinDate;
			var batchSize = 0;
			// Over-fetches because one competitor can have many qualifying rows; with maxRows 10,
			// each round trip reads 200 rows.
			var fetchBatchSize = maxRows * 20;

			// Build query with filters
			var results = nhSession.Query<ConfirmedResult>()
				.Where(cr =>
					cr.TrueBestLapTime > new ObriNo.Core.Model.TimeStamp(5000L)
					    && new[]
					    {
						    ResultBestLapStatus.None, 
						    ResultBestLapStatus.Valid, 
						    ResultBestLapStatus.Overridden
					    }.Contains(cr.BestLapStatus)
					    && cr.Session.RaceStartTime >= adjustedFromDate
					    && cr.Session.RaceStartTime <= toDate &&
					    cr.RaceCompetitor != null &&
					    cr.RaceCompetitor.EventCompetitor != null &&
					    (cr.RaceCompetitor.EventCompetitor.Competitor.IsKart ?? false) == false);

			// Each optional filter is applied only when a value is given; a blank or whitespace
			// subClassCode adds no filter.
			if (classId.HasValue)
			{
				results = results.Where(cr => cr.RaceCompetitor.EventCompetitor.Competitor.RaceClass.Id == classId);
			}

			if (!string.IsNullOrWhiteSpace(subClassCode))
			{
				results = results.Where(cr => cr.RaceCompetitor.EventCompetitor.Competitor.SubClass == subClassCode);
			}

			if (trackId.HasValue)
			{
				results = results.Where(cr => cr.Session.Track.Id == trackId.Value);
			}

			var resultsWithRaceInfo = results
				.OrderBy(cr => cr.TrueBestLapTime)
				.Select(cr => cr)
				.AsQueryable();

			var sortedResults = resultsWithRaceInfo
				.Select(cr => new
				{
					TrackId = cr.Session.Track.Id,
					RaceClassId = cr.RaceCompetitor.EventCompetitor.Competitor.RaceClass.Id,
					ExternalId = cr.RaceCompetitor.EventCompetitor.Competitor.ExternalId,
					RaceCompetitorId = cr.RaceCompetitor.Id,
					SessionId = cr.Session.Id,
					CompetitorNumber = cr.RaceCompetitor.EventCompetitor.Competitor.Number,
					CompetitorName = cr.RaceCompetitor.EventCompetitor.Competitor.Name,
					ClassName = cr.RaceCompetitor.EventCompetitor.Competitor.RaceClass.Name,
					ClassCode = cr.RaceCompetitor.EventCompetitor.Competitor.RaceClass.Code,
					SubClass = cr.RaceCompetitor.EventCompetitor.Competitor.SubClass,
					BestLaptime = cr.TrueBestLapTime,
					EventName = cr.Session.Event.Name,
					SessionName = cr.Session.Name,
					SessionType = cr.Session.SessionType.ToString(),
					WhenSet = cr.Session.RaceStartTime
				});

			var resultDict = new Dictionary<string, Contracts.Dto.BestLaptimeInfo>();
			var skipAmount = batchSize;

			// Stops once maxRows distinct competitors are collected or the source runs dry; a
			// maxRows of zero or less skips the loop and returns an empty list.
			while (resultDict.Count < maxRows)
			{
				var batch = sortedResults.Skip(skipAmount).Take(fetchBatchSize).ToList();
				if (batch.Count == 0) break;

				foreach (var result in batch)
				{
					// Rows sharing class, subclass, external id and name collapse into one entry.
					var uid = $"{result.RaceClassId}_{result.SubClass}_{result.ExternalId}_{result.CompetitorName}";
					
					// Rows arrive in ascending lap-time order, so the first row kept per key is
					// that competitor's fastest.
					if (!resultDict.ContainsKey(uid))
					{
						resultDict[uid] = new Contracts.Dto.BestLaptimeInfo
						{
							TrackId = result.TrackId,
							RaceClassId = result.RaceClassId,
							RaceCompetitorId = result.RaceCompetitorId,
							SessionId = result.SessionId,
							CompetitorNumber = result.CompetitorNumber,
							CompetitorName = result.CompetitorName,
							ClassName = result.ClassName,
							ClassCode = result.ClassCode,
							SubClass = result.SubClass,
							BestLaptime = result.BestLaptime,
							EventName = result.EventName,
							SessionName = result.SessionName,
							SessionType = result.SessionType,
							WhenSet = result.WhenSet.Value
						};
					}
				}

				// Advances by the rows actually read, so the next Skip continues exactly where
				// this batch ended.
				skipAmount += batch.Count;
			}

			// Dictionary order is not guaranteed, so the list is re-sorted; Take trims the
			// overshoot from the last batch.
			return resultDict.Select(x => x.Value).OrderBy(x => x.BestLaptime).Take(maxRows).ToList();
		}
	}
}
