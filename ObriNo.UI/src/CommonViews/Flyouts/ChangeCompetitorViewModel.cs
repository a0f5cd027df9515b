/*
 * Backs a panel that replaces the competitor on a confirmed result with another competitor from
 * the same event. Unlike the flyout models, it takes its timing service client and close callback
 * through Initialize rather than the constructor, so Initialize must complete before ApplyChange
 * is used. Initialize records the result's event and race competitor ids, sets the heading and
 * loads the candidate list. ApplyChange then asks the service to switch that race competitor to
 * the selected event competitor and calls the callback on success.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Comparers;
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class ChangeCompetitorViewModel : NotifyObject
    {
        private string _changeCompetitorHeadingText;
        /// <summary>
        /// Supplied by the caller of Initialize and invoked only after a successful switch; closing
        /// the panel is left to whoever owns this view model.
        /// </summary>
        private Action _closeCallback;
        private int _eventCompetitorId;
        private int _eventId;
        private string _message;
        private int _raceCompetitorId;
        private CompetitorInfo _selectedCompetitor;
        private int _sessionId;
        private ITimingServiceClient _timingServiceClient;

        public ChangeCompetitorViewModel()
        {
            Competitors = new BindableCollection<CompetitorInfo>();
        }

        public IObservableCollection<CompetitorInfo> Competitors { get; }

        public CompetitorInfo SelectedCompetitor
        {
            get => _selectedCompetitor;
            set => Set(ref _selectedCompetitor,
                        value);
        }

        public string ChangeCompetitorHeadingText
        {
            get => _changeCompetitorHeadingText;
            private set => Set(ref _changeCompetitorHeadingText,
                               value);
        }

        public string Message
        {
            get => _message;
            set => Set(ref _message,
                       value);
        }

        public async Task Initialize(int eventId,
                                     int sessionId,
                                     ConfirmedResultInfo competitorResult,
                                     ITimingServiceClient timingServiceClient,
                                     string headingText,
                                     Action closeCallback)
        {
            _eventId = eventId;
            _sessionId = sessionId;
            // The event competitor id is kept to leave the current competitor out of the candidate
            // list, while the race competitor id identifies the result entry that the switch
            // changes.
            _eventCompetitorId = competitorResult.EventCompetitorId;
            _raceCompetitorId = competitorResult.RaceCompetitorId;
            _timingServiceClient = timingServiceClient;
            _closeCallback = closeCallback;
            ChangeCompetitorHeadingText = headingText;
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
                // Competitors is replaced only when the response succeeds; otherwise, or if the
                // call throws, the previous list stays.
                if (competitorsResponse.Success)
                {
                    var numberComparer = new NumberComparer();

                    Competitors.Clear();
                    Competitors.AddRange(
                                         competitorsResponse.Competitors
                                                            .Where(c => c.EventCompetitorId != _eventCompetitorId && !c.IsKartCompetitor)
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
            try
            {
                // With no selection the user gets a prompt instead of a service call.
                if (SelectedCompetitor == null)
                {
                    Message = "Please select competitor";
                    return;
                }

                // Clearing Message first removes any earlier prompt or error before the request is
                // sent.
                Message = "";
                var response = await _timingServiceClient.SwitchCompetitor(_eventId,
                                                                           _sessionId,
                                                                           _raceCompetitorId,
                                                                           SelectedCompetitor.EventCompetitorId);
                if (response.Success)
                {
                    _closeCallback();
                }
                else
                {
                    Message = "Error changing driver: " + response.Error;
                }
            }
            catch (Exception e)
            {
                Message = "Error changing driver: " + e.Message;
            }
        }
    }
}
