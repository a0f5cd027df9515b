/*
 * Builds the DTO for a points scheme. Exclusion, non-finisher and non-starter points come from the
 * scheme's own methods, its concrete type is classified into a PointSchemeTypeInfo value, and its
 * per-position scores are laid out as an array.
 */
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.PointSchemes;

namespace ObriNoService.Extensions
{
	public static class PointSchemeExtensions
	{
		public static PointSchemeInfo ToPointSchemeInfo(this PointsSchemeBase pointScheme)
		{
			// IsArchived is taken from the scheme's Deleted flag.
			return new()
			{
				PointSchemeId = pointScheme.Id,
				PointSchemeName = pointScheme.Name,
				IsArchived = pointScheme.Deleted,
				MembersOnlyScore = pointScheme.MembersOnlyScore,
				ExclusionPoints = pointScheme.GetPointsForExclusion(),
				DnfPoints = pointScheme.GetPointsForNonFinisher(),
				DnsPoints = pointScheme.GetPointsForNonStarter(),
				PointSchemeType = MapPointSchemeType(pointScheme),
				Scores = MapScores(pointScheme),
			};
		}

		/// <summary>
		/// Subclasses must be tested before their base types, or they would map to the base type.
		/// Any other scheme falls back to Standard.
		/// </summary>
		private static PointSchemeTypeInfo MapPointSchemeType(PointsSchemeBase pointScheme)
		{
			if (pointScheme is C100EndurancePointsScheme)
				return PointSchemeTypeInfo.SplitBySubClass;
			if (pointScheme is FastestLapInRaceBySubClassPointsScheme)
				return PointSchemeTypeInfo.BestLapInRaceBySubClass;
			if (pointScheme is FastestLapInRacePointsScheme)
				return PointSchemeTypeInfo.BestLapInRace;
			if (pointScheme is GridPositionBySubClassPointsScheme)
				return PointSchemeTypeInfo.GridPositionBySubClass;
			if (pointScheme is GridPositionPointsScheme)
				return PointSchemeTypeInfo.GridPosition;

			return PointSchemeTypeInfo.Standard;
		}

		/// <summary>
		/// Positions 1 to 75 are read, and blank scores are skipped. Gaps before a later score are
		/// padded with null, so index i - 1 always holds position i.
		/// </summary>
		private static string[] MapScores(PointsSchemeBase pointScheme)
		{
			var result = new List<string>(PointsSchemeBase.MaxPointsPosition);

			for (short i = 1; i <= 75; i++)
			{
				var score = pointScheme.GetPoints(i);
				if (string.IsNullOrWhiteSpace(score))
					continue;
				// Example: scores at positions 1, 2 and 4 give [s1, s2, null, s4]. Trailing blanks
				// are dropped, and a scheme with no scores gives an empty array.
				while (result.Count < i)
					result.Add(null);
				result[i - 1] = score;
			}

			return result.ToArray();
		}
	}
}
