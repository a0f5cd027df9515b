/*
 * Shows a flyout listing the event's other race sessions so kart assignments can be copied from
 * one of them into the current session. Show stores the event id, session id and transponder-map
 * flag, reloads the session list, and only then opens the flyout. CopyFromSession later passes
 * those stored values, with the chosen session's id, to the timing service. Service failures and
 * exceptions are swallowed, so the list stays empty or the flyout stays open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Events;
using ObriNo.UI.Modules.Timing;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class AllocateKartsFlyoutViewModel : FlyoutBaseViewModel, IAllocateKartsFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;

        private int _eventId;

        private SessionListInfo _selectedSession;

        private int _sessionId;

        private bool _useTxMap;

        public AllocateKartsFlyoutViewModel(ITimingServiceClient timingServiceClient) : base("AllocateKarts", "Allocate karts", Position.Left)
        {
            _timingServiceClient = timingServiceClient;

            Sessions = new BindableCollection<SessionListInfo>();
        }

        public IObservableCollection<SessionListInfo> Sessions { get; }

        public SessionListInfo SelectedSession
        {
            get => _selectedSession;
            set
            {
                Set(ref _selectedSession, value);

                // CanCopyFromSession is derived from this property, so its change is raised here
                // to refresh whatever is bound to it.
                NotifyOfPropertyChange("CanCopyFromSession");
            }
        }

        public bool CanCopyFromSession => SelectedSession != null;

        public async Task Show(int eventId, int sessionId, bool useTxMap, IEnumerable<KartViewModel> karts, IEnumerable<MappedTransponderViewModel> txMap)
        {
            _eventId = eventId;
            _sessionId = sessionId;
            _useTxMap = useTxMap;

            // Loading finishes before IsOpen is set, so the flyout appears with its list already
            // filled, or empty if loading failed.
            await LoadSessions();

            IsOpen = true;
        }

        private async Task LoadSessions()
        {
            try
            {
                Sessions.Clear();

                var response = await _timingServiceClient.GetEventSessionList(_eventId);
                if (response.Success)
                {
                    // The current session is left out, and so is every non-race session; for
                    // example, with practice 4, race 5 (current) and race 6, only session 6 is
                    // listed.
                    Sessions.AddRange(response.Sessions.Where(s => s.Id != _sessionId && s.Type == SessionListTypeInfo.Race));
                }
            }
            catch (Exception)
            {
            }
        }

        public async Task CopyFromSession()
        {
            try
            {
                // Passes the current session id first and the chosen session's id second, together
                // with the flag stored by Show; SelectedSession must be set, which
                // CanCopyFromSession reports.
                var response = await _timingServiceClient.CopyKartAssignments(_sessionId, SelectedSession.Id, _useTxMap);
                if (response.Success)
                {
                    // The flyout closes only on success; on failure or an exception it stays open.
                    IsOpen = false;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
