/*
 * Converts a penalty scheme into its DTO by nesting conversions: each scheme maps its templates,
 * and each template maps its penalty type, so one call to ToPenaltySchemeInfo yields the whole
 * tree.
 */
using System.Linq;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Model.Penalties;

namespace ObriNoService.Extensions
{
	public static class PenaltyExtensions
	{
		public static PenaltySchemeInfo ToPenaltySchemeInfo(this PenaltyScheme ps)
		{
			return new()
			{
				PenaltySchemeId = ps.Id,
				Name = ps.Name,
				Archived = ps.Archived,
				Templates = ps.Templates.Select(t => t.ToPenaltyTemplateInfo()).ToArray(),
			};
		}

		public static PenaltyTemplateInfo ToPenaltyTemplateInfo(this PenaltyTemplate t)
		{
			return new()
			{
				PenaltyTemplateId = t.Id,
				Name = t.Name,
				Sequence = t.Sequence,
				PenaltyType = t.PenaltyType.ToPenaltyTypeInfo(),
				Comment = t.Comment,
				PenaltyValue = t.PenaltyValue,
				AppliesTo = t.AppliesTo,
			};
		}

		/// <summary>
		/// PenaltyTypeOrder is exposed under the name Order, and CannotHaveValue is copied
		/// unchanged.
		/// </summary>
		public static PenaltyTypeInfo ToPenaltyTypeInfo(this PenaltyTypeBase penaltyType)
		{
			return new()
			{
				Id = penaltyType.Id,
				Name = penaltyType.Name,
				CannotHaveValue = penaltyType.CannotHaveValue,
				Order = penaltyType.PenaltyTypeOrder,
			};
		}
	}
}
