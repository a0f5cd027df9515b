/*
 * Drives a panel where officials pick a session competitor to view and edit their penalties,
 * review incident decisions not yet applied to timing, push the selected ones through the timing
 * service, and mark the sporting and technical investigations as concluded. Initialize stores the
 * SessionInfo that LoadPenalties, ApplyPenalties and UpdateInvestigatoryStates read. It then fills
 * the competitor list, and loads penalty types before unapplied incidents because each incident's
 * type is matched against PenaltyTypes. Choosing a competitor starts an unawaited load into the
 * shared CompetitorPenalties view model, and Hide resets the choice to the first row.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Comparers;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Incidents;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Incidents;
using Caliburn.Micro;

namespace ObriNo.UI.CommonViews
{
	public class PenaltiesPanelViewModel : NotifyObject
	{
		private readonly ITimingServiceClient _timingServiceClient;
		private readonly ILogger _logger;
		private CompetitorPenaltiesViewModel _competitorPenalties;
		private bool _enableCompetitorPenalties;
		private bool _isVisible;
		private SelectionItem<ConfirmedResultInfo> _selectedSessionCompetitor;
		private SessionInfo _sessionInfo;
		private InvestigatoryState _sportingState;
		private InvestigatoryState _technicalState;
        private bool enableApplyPenalties;

        public PenaltiesPanelViewModel(
			ITimingServiceClient timingServiceClient,
			ILogger logger,
			CompetitorPenaltiesViewModel competitorPenaltiesViewModel)
		{
			_timingServiceClient = timingServiceClient;
			_logger = logger;
			CompetitorPenalties = competitorPenaltiesViewModel;
			CompetitorPenalties.ShowHeaderText = false;
			SessionCompetitors = new BindableCollection<SelectionItem<ConfirmedResultInfo>>();
			UnappliedIncidentDecisions = new BindableCollection<UnappliedIncidentViewModel>();
            PenaltyTypes = new BindableCollection<PenaltyTypeInfo>();
		}

		public IObservableCollection<SelectionItem<ConfirmedResultInfo>> SessionCompetitors { get; }

		public InvestigatoryState SportingState
		{
			get => _sportingState;
			set
			{
				Set(ref _sportingState, value);
				NotifyOfPropertyChange(() => SportingStateText);
				NotifyOfPropertyChange(() => CanAllSportingPenaltiesApplied);
			}
		}

		public string SportingStateText => SportingState.Description();

		public InvestigatoryState TechnicalState
		{
			get => _technicalState;
			set
			{
				Set(ref _technicalState, value);
				NotifyOfPropertyChange(() => TechnicalStateText);
				NotifyOfPropertyChange(() => CanAllTechnicalPenaltiesApplied);
			}
		}

		public string TechnicalStateText => TechnicalState.Description();

		public IObservableCollection<UnappliedIncidentViewModel> UnappliedIncidentDecisions { get; }
		public IObservableCollection<PenaltyTypeInfo> PenaltyTypes { get; }

		public CompetitorPenaltiesViewModel CompetitorPenalties
		{
			get => _competitorPenalties;
			set => Set(ref _competitorPenalties, value);
		}

		public bool IsVisible
		{
			get => _isVisible;
			set => Set(ref _isVisible, value);
		}

		public bool EnableCompetitorPenalties
		{
			get => _enableCompetitorPenalties;
			set => Set(ref _enableCompetitorPenalties, value);
		}

		/// <summary>
		/// True only when a session is loaded and at least one of its groups has an IsOwnerDriver
		/// race class; before Initialize the null session yields false.
		/// </summary>
		public bool ShowInvestigatoryStatesPanel => _sessionInfo?.Groups.Any(g => g.RaceClass.IsOwnerDriver) ?? false;

		public SelectionItem<ConfirmedResultInfo> SelectedSessionCompetitor
		{
			get => _selectedSessionCompetitor;
			set
			{
				Set(ref _selectedSessionCompetitor, value);
				// Id 0 is the placeholder row added by LoadCompetitors, so picking it, or nothing,
				// empties the penalties view instead of loading.
				if (value == null || value.Id == 0)
				{
					ClearFields();
                    EnableCompetitorPenalties = false;
                    return;
				}

				// The setter cannot await, so the task is handed to NotAwaited along with the
				// logger, and EnableCompetitorPenalties turns true before loading finishes.
				LoadPenalties(value.Id).NotAwaited(_logger);
				EnableCompetitorPenalties = true;
			}
		}

		/// <summary>
		/// The action stays available until the state reaches InvestigationsConcludedPenaltiesApplied. After InvestigationsConcludedNoAction it
		/// can still be run again.
		/// </summary>
		public bool CanAllSportingPenaltiesApplied => SportingState != InvestigatoryState.InvestigationsConcludedPenaltiesApplied;

		/// <summary>
		/// Same rule as the sporting action, applied to TechnicalState.
		/// </summary>
		public bool CanAllTechnicalPenaltiesApplied => TechnicalState != InvestigatoryState.InvestigationsConcludedPenaltiesApplied;

		private void ClearFields()
		{
			CompetitorPenalties.ClearPenalty();
			CompetitorPenalties.CompetitorPenalties.Clear();
		}

		private async Task LoadPenalties(int raceCompetitorId)
		{
			// Reads _sessionInfo, so this depends on Initialize having stored a session; the
			// trailing callback does nothing.
			await CompetitorPenalties.Initialize(_sessionInfo.SessionId, raceCompetitorId, _timingServiceClient,
				_sessionInfo.HasChampPenalties, _sessionInfo.IsRace, () => { });
		}

		public async Task Initialize(SessionInfo sessionInfo, ConfirmedResultInfo[] result)
		{
			_sessionInfo = sessionInfo;
			// Assigning through the properties rather than the fields also refreshes the state
			// texts and the CanAll...Applied flags.
			SportingState = sessionInfo.SportingState;
			TechnicalState = sessionInfo.TechnicalState;
			// ShowInvestigatoryStatesPanel is computed from _sessionInfo and has no setter, so its
			// change must be announced by hand.
			NotifyOfPropertyChange(() => ShowInvestigatoryStatesPanel);

			LoadCompetitors(result);
			// Penalty types are awaited before incidents because MapPenaltyType looks each
			// incident's type up in PenaltyTypes; against an empty list every lookup would return
			// null.
			await LoadPenaltyTypes();
			await LoadUnappliedIncidents(sessionInfo.SessionId);
		}

		private void LoadCompetitors(ConfirmedResultInfo[] result)
		{
			// The current id is remembered before Clear so the same competitor can be reselected
			// after a refresh; a null selection counts as the placeholder 0.
			var currentSelection = SelectedSessionCompetitor == null ? 0 : SelectedSessionCompetitor.Id;
			SessionCompetitors.Clear();
			// The placeholder with Id 0 comes first, followed by assigned competitors with a
			// positive RaceCompetitorId sorted by number with NumberComparer; a competitor
			// numbered 7 named X is shown as "7 X".
			SessionCompetitors.AddRange(new[] {new SelectionItem<ConfirmedResultInfo>() {Id = 0, Name = "<select competitor>"}}.Concat(result
				.Where(c => !c.IsUnassigned && c.RaceCompetitorId > 0)
				.OrderBy(x => x.Number, new NumberComparer())
				.Select(c => new SelectionItem<ConfirmedResultInfo>()
				{
					Id = c.RaceCompetitorId,
					Name = $"{c.Number} {c.Name}",
					Item = c
				})));
			// Assigning through the setter reloads penalties for a surviving selection; if that
			// competitor is gone, the placeholder at index 0 is chosen, which clears the penalties
			// view.
			SelectedSessionCompetitor = SessionCompetitors.FirstOrDefault(c => c.Id == currentSelection) ?? SessionCompetitors[0];
		}

		private async Task LoadPenaltyTypes()
		{
            try
			{
				var result = await _timingServiceClient.GetPenaltyTypes();
				// The list is cleared only once the call returns, so an unsuccessful result leaves
				// it empty, while an exception from the call skips the clear and keeps the old
				// types.
				PenaltyTypes.Clear();
				if (result.Success)
                    PenaltyTypes.AddRange(result.PenaltyTypes);
			}
			catch (Exception)
			{
			}
        }

		private async Task LoadUnappliedIncidents(int sessionId)
		{
            // Apply is disabled and the list emptied before the query and re-enabled only on
            // success, so an unsuccessful query leaves the button off and the list empty.
            EnableApplyPenalties = false;
			UnappliedIncidentDecisions.Clear();
			var results  = await _timingServiceClient.Incidents.FindUnappliedIncidentsForSession(sessionId);

			if (results.Success)
			{
				// Each DTO is wrapped with its mapped PenaltyTypeInfo and starts selected through
				// FromDto; rows are ordered by competitor number with the same NumberComparer as
				// the competitor list.
				UnappliedIncidentDecisions.AddRange(results.UnappliedIncidents.Select(d => UnappliedIncidentViewModel.FromDto(d, MapPenaltyType(d.PenaltyType))).OrderBy(d => d.CompetitorNumber, new NumberComparer()));
                EnableApplyPenalties = true;

            }
		}

		public async Task AllSportingPenaltiesApplied()
		{
			// A session counts as penalised when any competitor row carries a non-empty Penalty
			// string; the placeholder has no Item, so the null-conditional chain skips it.
			var competitorsHaveBeenPenalised = SessionCompetitors.Any(x => !string.IsNullOrEmpty(x?.Item?.Penalty));

			// The service call takes both states, so the current TechnicalState is passed through
			// unchanged and only the sporting state is decided here.
			await UpdateInvestigatoryStates(competitorsHaveBeenPenalised ? InvestigatoryState.InvestigationsConcludedPenaltiesApplied : InvestigatoryState.InvestigationsConcludedNoAction, TechnicalState);
		}

		public async Task AllTechnicalPenaltiesApplied()
		{
			var competitorsHaveBeenPenalised = SessionCompetitors.Any(x => !string.IsNullOrEmpty(x?.Item?.Penalty));

			// Mirror of the sporting action: SportingState is passed through and only the
			// technical state is decided here.
			await UpdateInvestigatoryStates(SportingState, competitorsHaveBeenPenalised ? InvestigatoryState.InvestigationsConcludedPenaltiesApplied : InvestigatoryState.InvestigationsConcludedNoAction);
		}

		private async Task UpdateInvestigatoryStates(InvestigatoryState sportingState, InvestigatoryState technicalState)
		{
			try
			{
				await _timingServiceClient.UpdateSessionInvestigatoryState(_sessionInfo.SessionId, sportingState, technicalState);
			}
			catch (Exception)
			{
			}
        }

        public bool EnableApplyPenalties
        {
            get => enableApplyPenalties;
            set => Set(ref enableApplyPenalties, value);
        }

        /// <summary>
        /// Sends only the rows that are still Selected. Every row is marked Processing, which turns
        /// off CanSelect for them. On success the list is reloaded; Processing is cleared again afterwards.
        /// </summary>
        public async Task ApplyPenalties()
		{
            EnableApplyPenalties = false;
            try
			{
				var sessionId = _sessionInfo.SessionId;
				// ApplyToChamp and ChampPenalty are fixed to false and 0, and the Regulation text
				// travels as the penalty comment.
				var incidentPenalties = UnappliedIncidentDecisions
					.Where(d => d.Selected)
					.Select(d => new IncidentPenalty
					{
						IncidentDecisionId = d.IncidentDecisionId,
						IncidentManagementDecisionId = d.IncidentManagementDecisionId,
						RaceCompetitorId = d.RaceCompetitorId,
						PenaltyType = d.SelectedPenaltyType,
						PenaltyValue = d.PenaltyValue,
						Comment = d.Regulation,
						ApplyToChamp = false,
						ChampPenalty = 0
					}).ToArray();

				// The payload array is built before the rows are locked, so selection changes made
				// during the call do not alter what is sent.
				foreach (var unappliedIncidentViewModel in UnappliedIncidentDecisions)
				{
					unappliedIncidentViewModel.Processing = true;
				}
				var result = await _timingServiceClient.Incidents.AddIncidentPenalties(sessionId, incidentPenalties);
				if (result.Success)
				{
					// On success the rows are replaced by a fresh query, which also sets
					// EnableApplyPenalties from that query's outcome.
					await LoadUnappliedIncidents(sessionId);
				}
			}
			catch (Exception)
			{
            } finally
            {
				// Runs after success, failure or exception; after a reload these are the new rows,
				// and the button is re-enabled even if LoadUnappliedIncidents just turned it off.
				foreach (var unappliedIncidentViewModel in UnappliedIncidentDecisions)
					unappliedIncidentViewModel.Processing = false;
				EnableApplyPenalties = true;
            }
		}

		/// <summary>
		/// Translates the incident contract's penalty enum to a timing PenaltyType id, then finds
		/// the matching PenaltyTypeInfo loaded from the service.
		/// </summary>
		private PenaltyTypeInfo MapPenaltyType(IncidentPenaltyType penaltyType)
		{
			var penaltyTypeId = 0;
			switch (penaltyType)
			{
				case IncidentPenaltyType.NoPenalty:
					penaltyTypeId = (int) PenaltyType.None;
					break;
				case IncidentPenaltyType.PositionPenalty:
					penaltyTypeId = (int)PenaltyType.Position;
					break;
				case IncidentPenaltyType.PointsPenalty:
					penaltyTypeId = (int)PenaltyType.Points;
					break;
				case IncidentPenaltyType.LapPenalty:
					penaltyTypeId = (int)PenaltyType.Laps;
					break;
				case IncidentPenaltyType.GridPenalty:
					penaltyTypeId = (int)PenaltyType.Grid;
					break;
				case IncidentPenaltyType.DeleteBestLap:
					penaltyTypeId = (int)PenaltyType.Best_Laps_Deleted;
					break;
				case IncidentPenaltyType.PositionInClass:
					penaltyTypeId = (int)PenaltyType.Pos_In_Class;
					break;
				case IncidentPenaltyType.ExcludeFromEvent:
					penaltyTypeId = (int)PenaltyType.EX;
					break;
				case IncidentPenaltyType.Disqualify:
					penaltyTypeId = (int)PenaltyType.Disqualify;
					break;
				case IncidentPenaltyType.Seconds:
					penaltyTypeId = (int)PenaltyType.Seconds;
                    break;
				case IncidentPenaltyType.DisqualifyFromEvent:
                    // DisqualifyFromEvent has no timing type of its own; FromDto records it in a
                    // separate flag that PenaltyText checks first.
                    penaltyTypeId = 0;
                    break;
			}
			// Values without a case also keep id 0. Example: if PenaltyTypes lacks the Seconds id,
			// the lookup falls back to the entry with id 0; with neither present null is returned.
			var dtoPenaltyType = PenaltyTypes.FirstOrDefault(p => p.Id == penaltyTypeId);
			if (dtoPenaltyType == null)
				dtoPenaltyType = PenaltyTypes.FirstOrDefault(p => p.Id == 0);
			return dtoPenaltyType;
		}

		public void Show()
		{
			IsVisible = true;
		}

		public void Hide()
		{
			IsVisible = false;
			// With the list loaded the first row is the placeholder, so this clears the penalties
			// view and the next Show starts with no competitor; an empty list yields null, which
			// clears as well.
			SelectedSessionCompetitor = SessionCompetitors.FirstOrDefault();
		}

		public void SelectCompetitor(int raceCompetitorId)
		{
			// Unknown ids leave the current selection untouched rather than falling back to the
			// placeholder.
			var penaltyRecipient = SessionCompetitors.FirstOrDefault(c => c.Id == raceCompetitorId);

			if (penaltyRecipient != null)
			{
				SelectedSessionCompetitor = penaltyRecipient;
			}
		}

		public class CommentViewModel
		{
			public CommentViewModel(string comment, DateTime commentTime)
			{
				Comment = comment;
				CommentTime = commentTime;
			}

			public string Comment { get; }
			public DateTime CommentTime { get; }
			/// <summary>
			/// Converts the stored time to the machine's local zone and formats it with the current
			/// culture's short time pattern "t".
			/// </summary>
			public string LocalTime => CommentTime.ToLocalTime().ToString("t");
		}
	}
}
