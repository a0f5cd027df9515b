/*
 * Holds one editable session row: its id, name and duration, a selected day and start time text
 * parsed by a TimeViewModel. The loaded day and time are kept to detect changes, and the time text
 * is validated through IDataErrorInfo so the bound field can show an error.
 */
using System;
using System.ComponentModel;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public class SessionStartTimeViewModel : NotifyObject, IDataErrorInfo
    {
        private readonly TimeViewModel _newTime = new TimeViewModel();
        private readonly DateTime _originalDay;
        private readonly TimeSpan _originalTime;
        private DateTime _selectedDay;

        public SessionStartTimeViewModel(int sessionId, string name, string duration, DateTime startTime)
        {
            SessionId = sessionId;
            Name = name;
            SelectedDay = startTime.Date;
            Duration = duration;
            _newTime.Time = startTime.TimeOfDay;

            // Captured once per instance; HasChanges compares the current day and parsed time
            // against them.
            _originalDay = startTime.Date;
            _originalTime = startTime.TimeOfDay;
        }

        public int SessionId { get; }

        public string Name { get; }
        public string Duration { get; }

        public DateTime SelectedDay
        {
            get => _selectedDay;
            set => Set(ref _selectedDay, value);
        }

        /// <summary>
        /// Combines the selected date with the parsed time of day, so the result depends on the
        /// time text having parsed.
        /// </summary>
        public DateTime NewStartTime => SelectedDay.Date.Add(_newTime.Time.Value);

        public string StartTimeStrig
        {
            get => _newTime.Value;
            set
            {
                _newTime.Value = value;
                NotifyOfPropertyChange("StartTimeStrig");
            }
        }

        public bool HasChanges => _originalDay != SelectedDay || _originalTime != _newTime.Time;

        public string this[string columnName]
        {
            get
            {
                // Only the start time column reports an error; returning null for other columns
                // marks them as valid.
                if (columnName == "StartTimeStrig")
                {
                    if (!IsStartTimeValid())
                        return "Please enter start time";
                }

                return null;
            }
        }

        public string Error { get; private set; }

        public bool IsStartTimeValid()
        {
            return _newTime.IsValid;
        }
    }
}
