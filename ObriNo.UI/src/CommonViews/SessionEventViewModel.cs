/*
 * Shows one session event's type and time; Text formats Time with the current culture's long time
 * pattern.
 */
using ObriNo.Core.UI.Infrastructure;
using ObriNoService.Contracts.Dto;
using System;

namespace ObriNo.UI.CommonViews
{
    public class SessionEventViewModel : NotifyObject
    {
        private SessionEventTypeInfo _eventType;
        private DateTime _time;

        public SessionEventTypeInfo EventType
        {
            get => _eventType;
            set => Set(ref _eventType, value, "EventType");
        }

        public DateTime Time
        {
            get => _time;
            set
            {
                Set(ref _time, value, "Time");
                // Text is derived from Time, so bindings to Text are told to refresh whenever Time
                // is set.
                NotifyOfPropertyChange("Text");
            }
        }

        public string Text => $"{Time:T}";
    }
}
