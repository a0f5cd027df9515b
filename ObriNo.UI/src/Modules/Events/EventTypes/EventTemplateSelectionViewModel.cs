/*
 * Describes one event template offered for selection; Create hands this instance and a
 * caller-supplied action to the owner's CreateEvent callback and does nothing if none is set.
 */
using ObriNo.Core.UI.Infrastructure;
using System.Threading.Tasks;
using System;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;

namespace ObriNo.UI.Modules.Events.EventTypes
{
    public class EventTemplateSelectionViewModel : NotifyObject
    {
        public string GroupName { get; set; }

        public string TemplateName { get; set; }

        /// <summary>
        /// Computed from EventType through the Description extension on every read, so it has no
        /// backing field and raises no change notice of its own.
        /// </summary>
        public string EventTypeCode => EventType.Description();

        public EventType EventType { get; set; }

        public int Sequence { get; set; }

        public int TemplateId { get; set; }

        public Func<EventTemplateSelectionViewModel, Action, Task> CreateEvent { get; set; }

        public string TemplateData { get; set; }

        public async Task Create(Action changeTemplate)
        {
            if (CreateEvent != null)
            {
                await CreateEvent(this, changeTemplate);
            }
        }
    }
}
