/*
 * Holds one bookable event for display and selection, with most fields routed through the
 * inherited Set helper; EventType, BookedEventType, PromoterId and ImportEventFunc are plain
 * auto-properties instead. Import passes only ExternalId to the owner's ImportEventFunc callback.
 */
using System.Threading.Tasks;
using System;
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Events.EventTypes
{
    public class EventBookingViewModel : NotifyObject
    {
        public string ExternalId { get => _externalId; set => Set(ref _externalId, value); }
        public string Key { get => _key; set => Set(ref _key, value); }

        public string Name { get => _name; set => Set(ref _name, value); }

        public DateTime Date { get => _date; set => Set(ref _date, value); }

        public string Circuit { get => _circuit; set => Set(ref _circuit, value); }

        public string TemplateName { get => _templateName; set => Set(ref _templateName, value); }

        public EventType EventType { get; set; }

        public ImportEventType BookedEventType { get; set; }

        public bool Selected { get => _selected; set => Set(ref _selected, value); }

        public int PromoterId { get; set; }

        public Func<string, Task> ImportEventFunc { get; set; }
        

        public bool HasBeenImported { get => _hasBeenImported; set => Set(ref _hasBeenImported, value);  }

        public DateTime ImportDateTime { get => _importDateTime; set => Set(ref _importDateTime, value); }

        private string _circuit;
        private DateTime _date;
        private string _externalId;
        private string _name;
        private bool _selected;
        private DateTime _importDateTime;
        private bool _hasBeenImported;
        private string _key;
        private string _templateName;

        /// <summary>
        /// Does nothing when no callback is assigned; otherwise it awaits the callback, so any
        /// exception the callback throws reaches the caller.
        /// </summary>
        public async Task Import()
        {
            if (ImportEventFunc != null)
            {
                await ImportEventFunc(ExternalId);
            }
        }
    }
}
