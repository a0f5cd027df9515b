/*
 * Maps merge configurations and their computed results onto contract DTOs. ToMergeInfo copies a
 * merge's settings and reduces linked entities to ID arrays. It calls BuildGroupFilter and
 * CalculateStatus for values that are derived rather than stored. ToMergeResultInfo maps each
 * result row and uses CalculatePercentageDiff to compare it against a reference laptime taken once
 * from the sequence. The methods are static and share no state, so they can be called in any
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.MergeTypes;

namespace ObriNoService.Extensions
{
	public static class MergeExtensions
	{
		/// <summary>
		/// Returns null for a null merge. Otherwise Events, QualifyingSessions, QualifyingMerges,
		/// ChampPoints, HeatPoints and MergeType are dereferenced without checks, so they must be
		/// non-null.
		/// </summary>
		public static MergeInfo ToMergeInfo(this Merge merge)
		{
			if (merge == null)
				return null;

			// IsChampEvent holds only for a single-event merge whose event has a championship with
			// at least one round. A tiebreak setting becomes null when either the setting or its
			// Tiebreak is missing. Point-scheme IDs skip entries that have no scheme. A
			// BestLaptimeOption of None falls back to DefaultBestLaptimeOption. IsTeamEvent uses
			// All, so it is true for a merge with no events.
			return new MergeInfo
			{
				Id = merge.Id,
				EventIds = merge.Events.Select(e => e.Id).ToArray(),
				IsChampEvent = merge.Events.Count == 1 && merge.Events.First().Championships.Any(c => c.NumberOfRounds > 0),
				Name = merge.Name,
				MergeOption = merge.MergeOption,
				Status = CalculateStatus(merge),
				ChampRound = merge.ChampRound,
				ChampSessionTypeCode = merge.ChampSessionTypeCode,
				Comment = merge.Comment,
				MergeTypeId = merge.MergeType.Id,
				MergeTiebreak = merge.MergeTiebreak?.Tiebreak == null ? null
					: new MergeTiebreakSettingInfo
					{
						TiebreakId = merge.MergeTiebreak.Tiebreak.Id,
						ApplyTo = merge.MergeTiebreak.ApplyTo,
					},
				MergeTiebreak2 = merge.MergeTiebreak2?.Tiebreak == null ? null
					: new MergeTiebreakSettingInfo
					{
						TiebreakId = merge.MergeTiebreak2.Tiebreak.Id,
						ApplyTo = merge.MergeTiebreak2.ApplyTo,
					},
				MergeTiebreak3 = merge.MergeTiebreak3?.Tiebreak == null ? null
					: new MergeTiebreakSettingInfo
					{
						TiebreakId = merge.MergeTiebreak3.Tiebreak.Id,
						ApplyTo = merge.MergeTiebreak3.ApplyTo,
					},
				MergeOn = merge.MergeOn,
				QualifyingSessionIds = merge.QualifyingSessions.Select(x => x.Id).ToArray(),
				QualifyingMergeIds = merge.QualifyingMerges.Select(x => x.Id).ToArray(),
				ChampPointSchemeIds = merge.ChampPoints.Where(x => x.PointScheme != null).Select(x => x.PointScheme.Id).ToArray(),
				HeatPointSchemeIds = merge.HeatPoints.Where(x => x.PointScheme != null).Select(x => x.PointScheme.Id).ToArray(),
				ResultAmended = merge.ResultAmended,
				SessionsToCount = merge.SessionsToCount,
				LastPrinted = merge.LastPrinted,
				ResultConfirmationTime = merge.ResultConfirmationTime,
				SplitHeatPointsByClass = merge.SplitGridPointsByClass,
				SplitChampPointsByClass = merge.SplitPointsByClass,
				HasQualifyingGroups = merge.HasQualifyingGroups,
				NumberOfGroups = merge.NumberOfGroups,
				ResultsBySubClass = merge.SplitResultsBySubClass,
				ResultsByClass = merge.SplitResultsByClass,
				GroupFiler = BuildGroupFilter(merge),
				BestLaptimeOption = merge.BestLaptimeOption == GridOption.None ? merge.DefaultBestLaptimeOption : merge.BestLaptimeOption,
				IsTeamEvent = merge.Events.All(e => e.IsTeamEvent),
				BreakdownOption = merge.BreakdownOption,
				PublishAsLeaderboard = merge.PublishAsLeaderboard,
				PlaceNonStartersAtBack = merge.PlaceNonStartersAtBack,
				MultiEvent = merge.MultiEvent,
				DefaultBestLaptimeOption = merge.DefaultBestLaptimeOption,
			};
		}

		private static CompetitorGroupFilterInfo[] BuildGroupFilter(Merge merge)
		{
			// Multi-event merges filter by race class: the classes behind every qualifying group
			// are deduplicated, and each is marked selected when its ID is in ClassFilter.
			if (merge.MultiEvent)
			{
				return merge.QualifyingSessions
					.SelectMany(x => x.Groups.Select(g => g.RaceClass))
					.Distinct()
					.Select(cls => new CompetitorGroupFilterInfo
					{
						Type = CompetitorGroupFilterType.ClassLevel,
						RaceClassId = cls.Id,
						CompetitorGroupName = cls.Name,
						Selected = merge.ClassFilter.Any(x => x == cls.Id),
					})
					.ToArray();
			}

			// Otherwise each distinct group is offered and marked selected when merge.Groups has
			// one with the same ID. Distinct uses the element type's default equality, while
			// selection compares IDs.
			return merge.QualifyingSessions
				.SelectMany(x => x.Groups)
				.Distinct()
				.Select(g => new CompetitorGroupFilterInfo
				{
					Type = CompetitorGroupFilterType.CompetitorGroup,
					CompetitorGroupId = g.Id,
					CompetitorGroupName = g.Name,
					Selected = merge.Groups.Any(x => x.Id == g.Id),
				})
				.ToArray();
		}

		private static MergeStatus CalculateStatus(Merge merge)
		{
			// A stored Complete status wins; every other status is recomputed from the qualifying
			// sessions.
			if (merge.Status == MergeStatus.Complete)
				return MergeStatus.Complete;

			var statusLookup = merge.QualifyingSessions.ToLookup(x => x.Status);
			// Count is the number of distinct statuses, so exactly one key that is ResultConfirmed means
			// every session is confirmed.
			if (statusLookup.Count == 1 && statusLookup.Contains(RaceStatus.ResultConfirmed))
				return MergeStatus.Official;
			// Example: three sessions all ResultConfirmed give one key and Official. Two confirmed
			// sessions plus one in another status give two keys and Partial. No confirmed session,
			// or no sessions at all, gives NoResult.
			if (statusLookup.Contains(RaceStatus.ResultConfirmed))
				return MergeStatus.Partial;
			return MergeStatus.NoResult;
		}

		public static MergeResultInfo[] ToMergeResultInfo(this IEnumerable<MergeResult> result, MergeTypeBase mergeType, MergeBreakdownOption breakdownOption)
		{
			// The reference laptime is the first row's OverallLaptime, so the rows are expected to
			// arrive best first. It is null for non-laptime types or an empty sequence, which
			// makes every PercentageDiff zero.
			var bestLaptime = mergeType.IsLaptimeBased() ? result.Select(x => x.OverallLaptime).FirstOrDefault() : null;

			return result.Select(x => new MergeResultInfo
			{
				MergeResultId = x.Id,
				Position = x.Position,
				ClassPosition = x.ClassPosition,
				EventCompetitorId = x.EventCompetitorId,
				CompetitorClass = x.CompetitorClassCode,
				CompetitorSubClass = x.CompetitorSubClass,
				Number = x.CompetitorNumber,
				Name = x.CompetitorName,
				OverallLaps = x.OverallLaps,
				OverallRaceTime = x.OverallRaceTime,
				OverallResult = x.OverallResult,
				OverallLaptime = x.OverallLaptime,
				OverallPoints = x.OverallPoints,
				OverallPosition = x.OverallPosition,
				Tiebreak = x.Tiebreak,
				TiebreakText = x.TiebreakText,
				HeatPoints = x.HeatPoints,
				ChampPoints = x.ChampPoints,
				Group = x.Group,
				GroupPositionCode = x.GroupPositionCode,
				Breakdown = mergeType.BuildBreakdown(x, breakdownOption),
				PercentageDiff = CalculatePercentageDiff(mergeType, x, bestLaptime),
				OriginalPoints = x.OriginalHeatPoints,
				AdjustedPoints = x.AdjustedHeatPoints,
				OriginalChampPoints = x.OriginalChampPoints,
				AdjustedChampPoints = x.AdjustedChampPoints,
				Comment = x.Comment,
			}).ToArray();
		}

		private static double CalculatePercentageDiff(MergeTypeBase mergeType, MergeResult mergeResult, TimeStamp? bestLaptime)
		{
			if (mergeType.IsLaptimeBased() && bestLaptime != null)
			{
				// Example: a reference DoubleValue of 60.0 and a competitor value of 61.5 give
				// 102.5. A competitor without a laptime, a missing reference or a non-laptime type
				// returns 0.
				if (mergeResult.OverallLaptime != null)
					return mergeResult.OverallLaptime.Value.DoubleValue / bestLaptime.Value.DoubleValue * 100;
			}
			return 0;
		}
	}
}
