/*
 * Selectable list entry that carries only the id of the event whose information it stands for.
 */
using ObriNo.UI.CommonViews;

namespace ObriNo.UI.Modules.Events.EventTypes.Endurance
{
    public class EventInfoSelectionViewModel : SelectableItemViewModel
    {
        private int _eventId;

        public EventInfoSelectionViewModel(int eventId)
        {
            _eventId = eventId;
        }

        public int EventId { get => _eventId; set => Set(ref _eventId, value); }
    }
}
