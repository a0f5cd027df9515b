/*
 * Lists one event's performance sessions as checkable items for printing, keeping only those the
 * caller's filter predicate passes and ticking those the preselect predicate accepts. Initialize
 * fetches the list from the timing service. On failure it empties the list and puts an error text
 * in Message.
 */
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events
{
    public class SessionResultPrintOptionsViewModel : NotifyObject, IPrintOptions
    {
        private readonly int _eventId;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly Predicate<SessionListInfo> _filter;
        private readonly Predicate<SessionListInfo> _preselect;

        private string _message;

        public SessionResultPrintOptionsViewModel(int eventId, ITimingServiceClient timingServiceClient, Predicate<SessionListInfo> filter, Predicate<SessionListInfo> preselect)
        {
            _eventId = eventId;
            _timingServiceClient = timingServiceClient;
            _filter = filter;
            _preselect = preselect;
            Sessions = new BindableCollection<CheckedSelectionItem<SessionListInfo>>();
        }

        public IObservableCollection<CheckedSelectionItem<SessionListInfo>> Sessions { get; private set; }

        public string Message
        {
            get { return _message; }
            set { Set(ref _message, value, nameof(Message)); }
        }

        public async Task Initialize()
        {
            // Clearing Message first removes the error text of an earlier failed load.
            Message = string.Empty;
            // There is no try/catch here, so an exception from the client reaches the caller of
            // Initialize.
            GetEventSessionListArgs.Response response = await _timingServiceClient.GetEventSessionList(_eventId);

            if (!response.Success)
            {
                Sessions.Clear();
                Message = "Unable to load sessions.";
            }
            else
            {
                Sessions.Clear();
                // Only Performance sessions are considered, and _filter is checked after that type
                // test, so it is never called for other session types.
                foreach (var item in response.Sessions
                    .Where(s => s.Type == SessionListTypeInfo.Performance && _filter(s)))
                {
                    Sessions.Add(new CheckedSelectionItem<SessionListInfo>()
                    {
                        Id = item.Id,
                        Name = item.FullName,
                        Selected = _preselect(item),
                        Item = item,
                    });
                }
            }
        }

        public bool IsValid => true;
    }
}
