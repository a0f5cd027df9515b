/*
 * Holds the data shared by every penalty kind and defines the two hooks that subclasses supply.
 * ApplyPenalty edits a list of confirmed results, and CreateClone returns a blank instance of the
 * subclass that Clone then fills with every property, Id included. Display text comes from the
 * penalty type's templates and is empty when no type is set.
 */
using System;
using System.Collections.Generic;
using ObriNo.Core.Enums;

namespace RaceManagement.Core.Model.Penalties
{
	public abstract class PenaltyBase : IEntity
	{
		public virtual int Id { get; set; }
		public virtual RaceCompetitor Competitor { get; set; }
		public virtual PenaltyTypeBase Type { get; set; }
		public virtual float Penalty { get; set; }
		public virtual string Comment { get; set; }
		public virtual DateTime WhenApplied { get; set; }
		public virtual bool ApplyToChampTable { get; set; }
		public virtual int? ChampPenalty { get; set; }

		public virtual string FormattedPenalty => this.Type?.FormatPenalty(this.Penalty) ?? "";

		public virtual string ShortPenalty => this.Type?.FormatShortPenalty(this.Penalty) ?? "";

		public virtual string ShortCode()
		{
			// Prefers the short template text; when that is blank it falls back to the type code,
			// or to "*pen" when there is no type.
			return string.IsNullOrWhiteSpace(this.ShortPenalty) ? (this.Type != null ? this.Type.Code : "*pen") : this.ShortPenalty;
		}

		public abstract void ApplyPenalty(
			IList<ConfirmedResult> result,
			PlacePenaltyMode placePenaltyMode,
			ApplyPenaltiesIn penaltyApplicationOrder);

		public virtual PenaltyBase Clone()
		{
			var clone = this.CreateClone();
			clone.Id = this.Id;
			clone.Type = this.Type;
			clone.Competitor = this.Competitor;
			clone.Penalty = this.Penalty;
			clone.Comment = this.Comment;
			clone.WhenApplied = this.WhenApplied;
			clone.ApplyToChampTable = this.ApplyToChampTable;
			clone.ChampPenalty = this.ChampPenalty;
			return clone;
		}

		public override string ToString()
		{
			return $"#{this.Competitor.CompetitorNumber} {this.Competitor.CompetitorName} {this.FormattedPenalty}: {this.Comment}";
		}

		protected abstract PenaltyBase CreateClone();
	}
}
