/*
 * Wraps one SessionCompetitorInfo for the grid list and exposes its fields read-only. Grid
 * position is shown counted from one.
 */
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.CommonViews.Flyouts
{
    internal class SessionCompetitorViewModel : NotifyObject
	{
		public SessionCompetitorViewModel(SessionCompetitorInfo competitor)
		{
			Competitor = competitor;
		}

		/// <summary>
		/// This object, not the wrapper, is what Reorder and Apply send back to the service.
		/// </summary>
		public SessionCompetitorInfo Competitor { get; }
		public int RaceCompetitorId => Competitor.RaceCompetitorId;
		public int RaceClassId => Competitor.RaceClassId;
		public string ClassCode => Competitor.ClassCode;
		public string Number => Competitor.Number;
		public string Name => Competitor.Name;
		public string SubClass => Competitor.SubClass;
		public string Qualification => Competitor.Qualification;
		public string[] QualificationBreakdown => Competitor.QualificationBreakdown;

		/// <summary>
		/// Stored positions count from zero, so stored 0 is shown as 1.
		/// </summary>
		public int GridPosition => Competitor.GridPosition + 1;
	}
}
