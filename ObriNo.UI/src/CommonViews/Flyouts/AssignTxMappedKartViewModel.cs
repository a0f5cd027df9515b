/*
 * Backs a left-side flyout for assigning a kart number to a competitor in a session. Show stores
 * the event, session, kart number and name, opens the flyout, clears any earlier choice and then
 * loads the session's eligible competitors from the timing service into Competitors. The user
 * picks one into SelectedCompetitor, which enables ApplyChange through the Caliburn.Micro
 * CanApplyChange guard. ApplyChange sends the session, the chosen competitor's race competitor id
 * and the kart number, then closes the flyout on success or shows the service error.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Comparers;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class AssignTxMappedKartViewModel : FlyoutBaseViewModel, IAssignTxMappedKartViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private int _eventId;
        private string _kartName;
        private string _kartNumber;
        private string _error;
        private CompetitorInfo _selectedCompetitor;
        private int _sessionId;
        private int _transponderNumber;

        public AssignTxMappedKartViewModel(ITimingServiceClient timingServiceClient) : base("AssignTxMappedKart", "Assign Kart", Position.Left)
        {
            _timingServiceClient = timingServiceClient;

            Competitors = new BindableCollection<CompetitorInfo>();
        }

        public string KartNumber
        {
            get => _kartNumber;
            private set => Set(ref _kartNumber, value);
        }

        public string KartName
        {
            get => _kartName;
            set => Set(ref _kartName, value);
        }

        public string Error
        {
            get => _error;
            private set => Set(ref _error, value);
        }

        public IObservableCollection<CompetitorInfo> Competitors { get; }

        public CompetitorInfo SelectedCompetitor
        {
            get => _selectedCompetitor;
            set
            {
                Set(ref _selectedCompetitor,
                    value);
                // CanApplyChange is computed from the selection and has no setter, so it has to be
                // announced here or the bound Apply action would keep its old enabled state.
                NotifyOfPropertyChange(() => CanApplyChange);
            }
        }

        public bool CanApplyChange => SelectedCompetitor != null;

        public async Task Show(int eventId,
                               int sessionId,
                               string kartNumber,
                               int transponderNumber,
                               string name)
        {
            _eventId = eventId;
            _sessionId = sessionId;
            KartNumber = kartNumber;
            KartName = name;
            _transponderNumber = transponderNumber;
            // The flyout opens before the competitor list arrives. SelectedCompetitor is reset to
            // null so a choice from an earlier use can't be applied to this kart, which also
            // disables ApplyChange until a new pick is made.
            IsOpen = true;
            SelectedCompetitor = null;

            await LoadCompetitors(eventId,
                                  sessionId);
        }

        private async Task LoadCompetitors(int eventId,
                                           int sessionId)
        {
            try
            {
                var competitorsResponse =
                    await _timingServiceClient.GetEventCompetitors(eventId,
                                                                   0,
                                                                   sessionId,
                                                                   false);
                // The list is replaced only on a successful response; an unsuccessful or throwing
                // request leaves Competitors as it was.
                if (competitorsResponse.Success)
                {
                    var numberComparer = new NumberComparer();

                    Competitors.Clear();
                    // Only competitors in the race and not marked as kart competitors are offered,
                    // ordered by Number with NumberComparer.
                    Competitors.AddRange(
                                         competitorsResponse.Competitors
                                                            .Where(c => c.IsInRace && !c.IsKartCompetitor)
                                                            .OrderByDescending(x => x.IsInRace)
                                                            .ThenBy(x => x.Number,
                                                                    numberComparer));
                }
            }
            catch (Exception)
            {
            }
        }

        public async Task ApplyChange()
        {
            // A message left from an earlier attempt is cleared before the call, so Error only
            // shows the outcome of this attempt.
            Error = null;
            try
            {
                var response = await _timingServiceClient.AssignKartFromTxMap(_sessionId,
                                                                              SelectedCompetitor.RaceCompetitorId,
                                                                              KartNumber);

                if (response.Success)
                {
                    IsOpen = false;
                }
                else
                {
                    // The flyout stays open on failure so the user can read the error and try
                    // again.
                    Error = response.Error;
                }
            }
            catch (Exception e)
            {
                Error = e.Message;
            }
        }
    }
}
