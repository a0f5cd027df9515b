/*
 * Selectable list entry that carries only the id of the event whose heat grids it stands for.
 */
using ObriNo.UI.CommonViews;

namespace ObriNo.UI.Modules.Events.EventTypes.Endurance
{
    public class HeatGridsSelectionViewModel : SelectableItemViewModel
    {
        private int _eventId;

        public HeatGridsSelectionViewModel(int eventId)
        {
            _eventId = eventId;
        }

        public int EventId { get => _eventId; set => Set(ref _eventId, value); }
    }
}
