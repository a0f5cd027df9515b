/*
 * Backs a left-side flyout of actions on one confirmed result. Show stores the result and session
 * context and works out which options the menu offers. Each action then builds a sub view model
 * and places it in DetailViewModel, and assigning that property switches between the options menu
 * and the detail panel. BackToMenu returns to the menu by clearing it. Sub view models that take a
 * callback get this flyout's Close so they can shut it when they finish, and removal from the grid
 * is the only action handled here directly.
 */
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class EditResultCompetitorFlyoutViewModel : FlyoutBaseViewModel, IEditResultCompetitorFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly ITimingSettings _timingSettings;

        private string _changeCompetitorText;
        private string _competitorName;
        private string _competitorNumber;
        /// <summary>
        /// The whole result is kept so the change, unassign and adjust views can work from it.
        /// </summary>
        private ConfirmedResultInfo _competitorResult;
        private object _detailViewModel;
        private string _error;
        private int _eventCompetitorId;
        private int _eventId;
        private bool _hasChampPenalties;
        private int _raceCompetitorId;
        private int _sessionId;
        private bool _showBackToMenu;
        private bool _showChangeCompetitor;
        private bool _showCompetitorNumber;
        private bool _showDetailPanel;
        private bool _showExcludeFromMeeting;
        private bool _showOptionsPanel;
        private bool _showUnassignTransponder;
        private TimeStampPrecisionInfo _timestampPrecision;
        private bool _isOwnerDriver;
        private string _unassignText;
        /// <summary>
        /// Kart passed to the unassign view, worked out by Show from whichever kart mode is in use.
        /// </summary>
        private string _kartNumber;
        private bool _isRace;

        public EditResultCompetitorFlyoutViewModel(
            ITimingServiceClient timingServiceClient,
            ITimingSettings timingSettings)
            : base("EditCompetitor", "Edit Competitor", MahApps.Metro.Controls.Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            _timingSettings = timingSettings;
        }

        public string CompetitorNumber
        {
            get => _competitorNumber;
            set => Set(ref _competitorNumber, value);
        }

        public bool ShowCompetitorNumber
        {
            get => _showCompetitorNumber;
            set => Set(ref _showCompetitorNumber, value);
        }

        public string CompetitorName
        {
            get => _competitorName;
            set => Set(ref _competitorName, value);
        }

        public bool ShowDetailPanel
        {
            get => _showDetailPanel;
            set => Set(ref _showDetailPanel, value);
        }

        public bool ShowOptionsPanel
        {
            get => _showOptionsPanel;
            set => Set(ref _showOptionsPanel, value);
        }

        public bool ShowBackToMenu
        {
            get => _showBackToMenu;
            set => Set(ref _showBackToMenu, value);
        }

        public object DetailViewModel
        {
            get => _detailViewModel;
            set
            {
                // A non-null view shows the detail panel with a back button and hides the options,
                // and null does the reverse.
                Set(ref _detailViewModel, value);
                ShowDetailPanel = value != null;
                ShowOptionsPanel = value == null;
                ShowBackToMenu = value != null;
            }
        }

        public bool ShowUnassignTransponder
        {
            get => _showUnassignTransponder;
            set => Set(ref _showUnassignTransponder, value);
        }

        public string UnassignText
        {
            get => _unassignText;
            set => Set(ref _unassignText, value);
        }

        public bool ShowChangeCompetitor
        {
            get => _showChangeCompetitor;
            set => Set(ref _showChangeCompetitor, value);
        }

        public string ChangeCompetitorText
        {
            get => _changeCompetitorText;
            private set => Set(ref _changeCompetitorText, value);
        }

        public bool ShowExcludeFromMeeting
        {
            get => _showExcludeFromMeeting;
            set => Set(ref _showExcludeFromMeeting, value);
        }

        public string Error
        {
            get => _error;
            set => Set(ref _error, value);
        }

        public Task Show(int eventId, int sessionId, ConfirmedResultInfo competitorResult, bool hasChampPenalties,
            TimeStampPrecisionInfo timestampPrecision, bool isOwnerDriver, EventCompetitorType competitorType,
            bool useKarts, bool useTxMap, bool isRace)
        {
            _eventId = eventId;
            _sessionId = sessionId;
            _raceCompetitorId = competitorResult.RaceCompetitorId;
            _eventCompetitorId = competitorResult.EventCompetitorId;
            _competitorResult = competitorResult;
            _hasChampPenalties = hasChampPenalties;
            _timestampPrecision = timestampPrecision;
            _isOwnerDriver = isOwnerDriver;
            _isRace = isRace;

            CompetitorNumber = competitorResult.Number;
            ShowCompetitorNumber = _timingSettings.Mode.HasFlag(SystemMode.Club);
            CompetitorName = competitorResult.Name;
            // With a transponder map the result's own kart number is used. In kart mode the first
            // listed kart is used, and otherwise the value is empty.
            if (useTxMap)
            {
                _kartNumber = competitorResult.KartNumber;
            }
            else if (useKarts && competitorResult.Karts.Any())
            {
                _kartNumber = competitorResult.Karts.Select(x => x.Number).FirstOrDefault();
            }
            else
            {
                _kartNumber = "";
            }
            // Hidden once the competitor is already unassigned. Otherwise it is shown for
            // owner-drivers, in either kart mode, or when a transponder is set. Example: not an
            // owner-driver, no kart mode and transponder 0 hide it.
            ShowUnassignTransponder = !competitorResult.IsUnassigned
                                      && (isOwnerDriver || useTxMap || useKarts || competitorResult.TransponderNumber > 0);
            UnassignText = (useTxMap || useKarts) ? "Unassign kart" : "Unassign transponder";
            ShowExcludeFromMeeting = isOwnerDriver;
            // Offered only to competitors who are not owner-drivers and who have a kart under the
            // active kart mode.
            ShowChangeCompetitor = !isOwnerDriver
                                   && ((useTxMap && !string.IsNullOrWhiteSpace(competitorResult.KartNumber))
                                       || (useKarts && competitorResult.Karts.Any()));
            ChangeCompetitorText = competitorType == EventCompetitorType.Team ? "Change team" : "Change driver";
            // DetailViewModel is cleared just after opening, so each showing starts at the options
            // menu rather than a detail view left over from before.
            IsOpen = true;

            // Defaults
            DetailViewModel = null;
            // All the work above is synchronous, so a completed task is returned to fit the Task
            // signature.
            return Task.FromResult(true);
        }

        public async Task ChangeCompetitor()
        {
            // The view is assigned before Initialize so the detail panel appears while it loads.
            // Close is passed so the view can shut the flyout when it is done.
            var viewModel = new ChangeCompetitorViewModel();
            DetailViewModel = viewModel;
            await viewModel.Initialize(_eventId, _sessionId, _competitorResult, _timingServiceClient,
                ChangeCompetitorText, Close);
        }

        public void BackToMenu()
        {
            // Clearing the detail view returns to the options menu, and the discarded view model
            // is not kept.
            DetailViewModel = null;
        }

        public void UnassignTransponder()
        {
            var viewModel = new UnassignTransponderViewModel();
            DetailViewModel = viewModel;
            // Receives the kart worked out in Show and the transponder number from the stored
            // result.
            viewModel.Initialize(_sessionId, _raceCompetitorId, _isOwnerDriver, _competitorResult.TransponderNumber,
                _kartNumber, _timingServiceClient, Close);
        }

        public async Task RemoveCompetitor()
        {
            try
            {
                // Closes on success. A failed response keeps the flyout open, and any exception is
                // discarded.
                var response = await _timingServiceClient.RemoveCompetitorFromGrid(_sessionId, _raceCompetitorId);
                if (response.Success)
                {
                    Close();
                }
            }
            catch (System.Exception)
            {
            }
        }

        public void ApplyAdjustment()
        {
            var viewModel = new AdjustCompetitorResultViewModel();
            DetailViewModel = viewModel;
            // Gets the event, session and full result, plus Close for finishing.
            viewModel.Initialize(_eventId, _sessionId, _competitorResult, _timingServiceClient, Close);
        }

        public async Task ApplyPenalty()
        {
            var viewModel = new CompetitorPenaltiesViewModel();
            DetailViewModel = viewModel;
            // Passes the champ-penalty and race flags stored by Show along with Close.
            await viewModel.Initialize(_sessionId, _raceCompetitorId, _timingServiceClient, _hasChampPenalties, _isRace, Close);
        }

        public async Task ViewLaps()
        {
            // Laps use the timestamp precision given to Show, and this view gets no Close
            // callback.
            var viewModel = new CompetitorLapsViewModel(_timingServiceClient);
            DetailViewModel = viewModel;
            await viewModel.Initialize(_sessionId, _raceCompetitorId, _timestampPrecision);
        }

        public async Task ExcludeFromMeeting()
        {
            var viewModel = new ExcludeFromMeetingViewModel(_timingServiceClient);
            DetailViewModel = viewModel;
            // This is the only sub view given the event competitor id.
            await viewModel.Initialize(_eventId, _sessionId, _eventCompetitorId, Close);
        }

        private void Close()
        {
            // Only hides the flyout; the next Show resets all state.
            IsOpen = false;
        }
    }
}
