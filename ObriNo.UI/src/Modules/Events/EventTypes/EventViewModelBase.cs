/*
 * Common base for event screens; it stores the event id and name given at construction through the
 * inherited Set helper and always reports itself as closeable.
 */
using System;
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Modules.Events.EventTypes
{
    public abstract class EventViewModelBase : ScreenEx, IEventViewModel, IDisposable
    {
        private int _eventId;
        private string _eventName;
        private bool _isCurrentEvent;

        protected EventViewModelBase(int eventId, string eventName)
        {
            EventId = eventId;
            EventName = eventName;
        }

        public int EventId
        {
            get => _eventId;
            set => Set(ref _eventId, value);
        }

        public string EventName
        {
            get => _eventName;
            set => Set(ref _eventName, value);
        }

        public bool IsCloseable => true;

        /// <summary>
        /// Assigns the field directly and raises a change notice on every assignment, including one
        /// that leaves the value unchanged.
        /// </summary>
        public bool IsCurrentEvent
        {
            get => _isCurrentEvent;
            set
            {
                _isCurrentEvent = value;
                NotifyOfPropertyChange(nameof(IsCurrentEvent));
            }
        }

        /// <summary>
        /// Has nothing to release at this level.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
