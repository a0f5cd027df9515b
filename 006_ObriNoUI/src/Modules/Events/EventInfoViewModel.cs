using System;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// The event's details: its name and dates, loaded from the event's settings.
    /// </summary>
    public class EventInfoViewModel : ScreenEx, IDisposable
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private string _eventName;
        private DateTime _eventDate;
        private DateTime _eventEndDate;
        private string _errorMessage;

        public EventInfoViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;
            DisplayName = "Event info";
        }

        public int EventId { get; private set; }

        public string EventName
        {
            get => _eventName;
            set => Set(ref _eventName, value);
        }

        public DateTime EventDate
        {
            get => _eventDate;
            set => Set(ref _eventDate, value);
        }

        public DateTime EventEndDate
        {
            get => _eventEndDate;
            set => Set(ref _eventEndDate, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => Set(ref _errorMessage, value);
        }

        public async Task Initialize(int eventId)
        {
            EventId = eventId;
            ErrorMessage = null;

            var response = await _timingServiceClient.GetEventSettings(eventId);
            if (!response.Success)
            {
                ErrorMessage = response.Error;
                return;
            }

            EventName = response.EventSettings.Name;
            EventDate = response.EventSettings.EventStartDate;
            EventEndDate = response.EventSettings.EventEndDate;
        }

        public void Dispose()
        {
        }
    }
}
