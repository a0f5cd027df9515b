/*
 * Holds the options for printing competitor results for one event: a championship, race sessions
 * within it, a sort order, optional competitor numbers and a sector-time flag. Initialize loads
 * the event's session list from the timing service and caches only race sessions. Choosing a
 * championship rebuilds the checkable session list from that cache, filtered by the championship's
 * race class. IsValid needs a championship and at least one checked session. SelectedCompetitors
 * maps the comma-separated numbers to event competitor ids.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using System.Collections.Generic;
using System.Linq;

namespace ObriNo.UI.Modules.Events
{
	public class CompetitorResultsPrintOptionsViewModel : NotifyObject, IPrintOptions
	{
		private readonly int _eventId;
		private readonly ITimingServiceClient _timingServiceClient;
		private string _message;
		private ChampionshipViewModel _selectedChampionship;
		private string _competitorNumbers;
		private bool _hideSectorTimes;
		private CompetitorResultSort _selectedSortOrder;
		/// <summary>
		/// Race sessions cached by the last Initialize call. It stays empty until then, so
		/// FilterSessions yields nothing before loading.
		/// </summary>
		private SessionListInfo[] _sessions = new SessionListInfo[] { };

		public CompetitorResultsPrintOptionsViewModel(int eventId, ITimingServiceClient timingServiceClient, IEnumerable<ChampionshipViewModel> champs)
		{
			_eventId = eventId;
			_timingServiceClient = timingServiceClient;

			Sessions = new BindableCollection<CheckedSelectionItem<SessionListInfo>>();
			Championships = new BindableCollection<ChampionshipViewModel>(champs);
			SortOrders = new BindableCollection<CompetitorResultSort>(Enum.GetValues(typeof(CompetitorResultSort)).Cast<CompetitorResultSort>());

			// A championship is preselected only when exactly one is offered. This runs before
			// Initialize, so its session list stays empty until Initialize filters again.
			if (Championships.Count == 1)
			{
				SelectedChampionship = champs.FirstOrDefault();
			}

			// Defaults to the first value in the order Enum.GetValues returns them.
			SelectedSortOrder = SortOrders.First();
		}

		public IObservableCollection<CheckedSelectionItem<SessionListInfo>> Sessions { get; private set; }
		public IObservableCollection<ChampionshipViewModel> Championships { get; private set; }
		public IObservableCollection<CompetitorResultSort> SortOrders { get; }

		public ChampionshipViewModel SelectedChampionship
		{
			get { return _selectedChampionship; }
			set
			{
				Set(ref _selectedChampionship, value);
				// The session list is rebuilt on every assignment, so any checks made earlier are
				// lost when the championship changes.
				FilterSessions(value);
				NotifyOfPropertyChange(nameof(IsValid));
			}
		}

		public CompetitorResultSort SelectedSortOrder
		{
			get { return _selectedSortOrder; }
			set { Set(ref _selectedSortOrder, value); }
		}

		private void FilterSessions(ChampionshipViewModel value)
		{
			Sessions.Clear();
			if (value != null)
			{
				// Sessions with no ClassIds are skipped. Each item starts unchecked, and its
				// SelectedChanged callback re-raises IsValid because checking a session can make
				// the options valid.
				var sessions = _sessions.Where(s => s.Type == SessionListTypeInfo.Race && s.ClassIds != null && s.ClassIds.Contains(value.RaceClassId)).Select(s =>
					new CheckedSelectionItem<SessionListInfo>()
					{
						Id = s.Id,
						Name = s.FullName,
						Selected = false,
						Item = s,
						SelectedChanged = _ =>
						{
							NotifyOfPropertyChange(nameof(IsValid));
						}
					});

				Sessions.AddRange(sessions);
			}
		}

		public string Message
		{
			get { return _message; }
			set { Set(ref _message, value); }
		}

		public string CompetitorNumbers
		{
			get { return _competitorNumbers; }
			set
			{
				Set(ref _competitorNumbers, value);
				NotifyOfPropertyChange(nameof(IsValid));
			}
		}

		public bool HideSectorTimes
		{
			get { return _hideSectorTimes; }
			set
			{
				Set(ref _hideSectorTimes, value);
			}
		}

		public async Task Initialize()
		{
			Message = string.Empty;

			var response = await _timingServiceClient.GetEventSessionList(_eventId);
			// On failure both the cache and the visible list are cleared and a message is shown,
			// so no sessions from an earlier load remain.
			if (!response.Success)
			{
				_sessions = new SessionListInfo[] { };
				Sessions.Clear();

				Message = "Unable to load sessions.";
			}
			else
			{
				_sessions = response.Sessions.Where(s => s.Type == SessionListTypeInfo.Race).ToArray();
			}

			// Applies the filter for a championship chosen before loading finished, such as the
			// one preselected in the constructor.
			if (SelectedChampionship != null)
			{
				FilterSessions(SelectedChampionship);
			}
		}

		public bool IsValid
		{
			get
			{
				return SelectedChampionship != null
					&& Sessions.Any(s => s.Selected);
			}
		}

		public int[] SelectedCompetitors(CompetitorInfo[] competitors)
		{
			// An empty or whitespace-only entry selects every competitor passed in.
			if (string.IsNullOrWhiteSpace(CompetitorNumbers))
			{
				return competitors.Select(c => c.EventCompetitorId).ToArray();
			}

			// For example, " 12, 7,,3 " becomes "12", "7" and "3", and a competitor numbered "7 "
			// matches because both sides are trimmed. Matching is exact string equality, so "07"
			// does not match "7", and competitors with no number are never selected.
			var competitorNumbers = CompetitorNumbers.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).ToArray();
			return competitors.Where(c => c.Number != null && competitorNumbers.Contains(c.Number.Trim())).Select(c => c.EventCompetitorId).ToArray();
		}
	}
}
