/*
 * Row model for an existing event with a two-step delete: DeleteEvent only shows a confirmation
 * overlay, ConfirmDelete then passes EventId to the owner's DeleteEventFunc, and CancelDelete
 * hides the overlay again. ShowDeleteEvent is derived from the callback and the IsStarted and
 * IsCurrent flags, so each of those setters raises a notice for it by name.
 */
using System;
using System.Threading.Tasks;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.Modules.Events.EventTypes
{
    public class EventViewModel : NotifyObject
    {
        private bool _showConfirmOverlay;

        public int EventId { get; set; }
        public string EventType { get => _eventType; set => Set(ref _eventType, value); }
        public string EventName { get => _eventName; set => Set(ref _eventName, value); }

        public bool IsStarted { get => _isStarted; set { Set(ref _isStarted, value); NotifyOfPropertyChange("ShowDeleteEvent"); } }

        public bool IsCurrent { get => _isCurrent; set { Set(ref _isCurrent, value); NotifyOfPropertyChange("ShowDeleteEvent"); } }

        public DateTime StartTime { get => _startTime; set => Set(ref _startTime, value); }
        public bool IsComplete { get => _isComplete; set => Set(ref _isComplete, value); }

        public Func<int, Task> DeleteEventFunc
        {
            get => _deleteEventFunc;
            set
            {
                _deleteEventFunc = value;
                NotifyOfPropertyChange("ShowDeleteEvent");
            }
        }

        /// <summary>
        /// True only when a delete callback exists and the event is neither started nor current;
        /// for example, IsStarted false with IsCurrent true gives false.
        /// </summary>
        public bool ShowDeleteEvent => DeleteEventFunc != null && !IsStarted && !IsCurrent;

        /// <summary>
        /// The ctx argument is ignored, and nothing is deleted until ConfirmDelete runs.
        /// </summary>
        public void DeleteEvent(object ctx)
        {
            ShowConfirmOverlay = true;
        }

        public bool ShowConfirmOverlay { get => _showConfirmOverlay; set => Set(ref _showConfirmOverlay, value); }


        /// <summary>
        /// Awaits DeleteEventFunc with EventId; ShowConfirmOverlay is not reset here.
        /// </summary>
        public async Task ConfirmDelete()
        {
            await DeleteEventFunc(EventId);
        }

        public void CancelDelete()
        {
            ShowConfirmOverlay = false;
        }

        private string _eventType;
        private string _eventName;
        private bool _isStarted;
        private bool _isComplete;
        private Func<int, Task> _deleteEventFunc;
        private DateTime _startTime;
        private bool _isCurrent;
    }
}
