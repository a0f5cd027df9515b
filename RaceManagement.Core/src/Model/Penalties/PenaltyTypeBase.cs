/*
 * Describes a kind of penalty: its code, its name and the templates used to show a penalty value.
 * It also holds the factory methods that create the matching PenaltyBase subclass, already linked
 * back to this type.
 */
using System;

namespace RaceManagement.Core.Model.Penalties
{
	public abstract class PenaltyTypeBase : IEntity
	{
		public virtual int Id { get; set; }
		public virtual string Code { get; set; }
		public virtual string Name { get; set; }
		public virtual string SingularTemplate { get; set; }
		public virtual string MultipleTemplate { get; set; }
		public virtual string ShortTemplate { get; set; }
		public abstract bool CannotHaveValue { get; }

		public virtual string FormatPenalty(float penalty)
		{
			// Values above 1 use MultipleTemplate, while all others, including exactly 1 and
			// fractions, use SingularTemplate; the value is the single format argument.
			return string.Format(penalty > 1 ? this.MultipleTemplate : this.SingularTemplate, penalty);
		}

		public virtual string FormatShortPenalty(float penalty)
		{
			return string.Format(this.ShortTemplate, penalty);
		}

		public abstract PenaltyBase CreatePenalty(float penaltyValue,
			RaceCompetitor competitor,
			string comment,
			bool applyToChamp,
			int? champPenalty);

		/// <summary>
		/// ChampPenalty is kept only when applyToChamp is set, and WhenApplied is stamped with the
		/// local current time.
		/// </summary>
		protected TPenalty CreatePenalty<TPenalty>(float penaltyValue,
			RaceCompetitor competitor,
			string comment,
			bool applyToChamp,
			int? champPenalty)
			where TPenalty : PenaltyBase, new()
		{
			return new TPenalty
			{
				Type = this,
				Penalty = penaltyValue,
				Competitor = competitor,
				Comment = comment,
				ApplyToChampTable = applyToChamp,
				ChampPenalty = applyToChamp ? champPenalty : null,
				WhenApplied = DateTime.Now
			};
		}

		public abstract int PenaltyTypeOrder { get; }
	}
}
