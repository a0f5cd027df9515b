/*
 * Drives a flyout that either assigns a kart to a competitor in a session or tells the timing
 * service to ignore that kart. Show stores the event, session and kart, clears the selection,
 * loads the competitor list and then opens the flyout. ApplyChange and IgnoreKart later read the
 * stored session and kart ids. Each service call closes the flyout only when it reports success,
 * and ApplyChange reports problems through Message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Comparers;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using Command = ObriNoService.Contracts.Command;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class AssignKartFlyoutViewModel : FlyoutBaseViewModel, IAssignKartFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Set by Show and read by IgnoreKart and ApplyChange, so they always refer to the kart
        /// from the most recent Show call.
        /// </summary>
        private int _eventId;
        private int _kartId;
        private string _kartName;
        private int _sessionId;
        private CompetitorInfo _selectedCompetitor;
        private string _message;

        public AssignKartFlyoutViewModel( ITimingServiceClient timingServiceClient )
            : base( "AssignKart", "Assign Kart" )
        {
            _timingServiceClient = timingServiceClient;
            Competitors = new BindableCollection<CompetitorInfo>();
        }

        public string KartName
        {
            get { return _kartName; }
            set { Set( ref _kartName, value ); }
        }

        public string Message
        {
            get { return _message; }
            set { Set( ref _message, value ); }
        }

        public IObservableCollection<CompetitorInfo> Competitors { get; }

        public CompetitorInfo SelectedCompetitor
        {
            get { return _selectedCompetitor; }
            set { Set( ref _selectedCompetitor, value ); }
        }

        public async Task Show( int eventId, int sessionId, int kartId, string kartName )
        {
            try
            {
                _eventId = eventId;
                _sessionId = sessionId;
                _kartId = kartId;
                KartName = kartName;

                // Cleared before the reload so that a competitor picked on an earlier opening is
                // not reused for a different kart.
                SelectedCompetitor = null;

                await LoadCompetitors( eventId, sessionId );

                // The flyout opens only after loading finishes; if an earlier step throws, it
                // stays closed and the error goes to Message.
                IsOpen = true;
            }
            catch ( Exception ex )
            {
                Message = "Failed to initialize: " + ex.Message;
            }
        }

        private async Task LoadCompetitors( int eventId, int sessionId )
        {
            try
            {
                var response = await _timingServiceClient.GetEventCompetitors( eventId,
                    (int?) CompetitorTypeFilter.All,
                    sessionId,
                    false );
                // The list is replaced only on a successful response; on a failed response or an
                // exception it keeps its previous contents.
                if ( response.Success )
                {
                    var comparer = new NumberComparer();
                    Competitors.Clear();
                    // Kart competitors are left out. Because the order is descending and true
                    // sorts after false, competitors in the race come first; each group is then
                    // ordered by Number using NumberComparer.
                    Competitors.AddRange( response.Competitors.Where( c => !c.IsKartCompetitor )
                                                  .OrderByDescending( x => x.IsInRace )
                                                  .ThenBy( x => x.Number, comparer ) );
                }
            }
            catch ( Exception )
            {
            }
        }

        public async Task IgnoreKart()
        {
            try
            {
                var response = await _timingServiceClient.IgnoreKart( _sessionId, _kartId );
                if ( response.Success )
                {
                    Close();
                }
            }
            catch ( Exception )
            {
            }
        }

        public async Task ApplyChange()
        {
            try
            {
                // No service call is made without a selection, and a valid selection clears any
                // earlier prompt.
                if ( SelectedCompetitor == null )
                {
                    Message = "Please select competitor";
                    return;
                }
                else
                {
                    Message = "";
                }

                // The competitor is identified to the service by RaceCompetitorId, not by the
                // CompetitorInfo object.
                var response = await _timingServiceClient.AssignKart( _sessionId,
                    SelectedCompetitor.RaceCompetitorId,
                    _kartId,
                    true );
                if ( response.Success )
                {
                    Close();
                }
                else
                {
                    // A failed response keeps the flyout open and shows the service's error text.
                    Message = "Error changing driver: " + response.Error;
                }
            }
            catch ( Exception ex )
            {
                Message = "Error changing driver: " + ex.Message;
            }
        }

        private void Close()
        {
            IsOpen = false;
        }
    }
}
