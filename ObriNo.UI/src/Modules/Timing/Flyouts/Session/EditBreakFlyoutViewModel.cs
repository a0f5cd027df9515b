/*
 * Edits or creates a break for an event, with its start and end each split into a day from the
 * event's days and a time of day. Show loads event settings to fill both day lists, loads the
 * break when breakId is positive, and fills the fields. It then marks itself initialized and
 * refreshes every binding. One dictionary of rules feeds both the IDataErrorInfo indexer for
 * per-field messages and SaveChanges, which stops on the first message. A valid save updates an
 * existing break or adds a new one and closes the flyout, while failures land in Error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    public class EditBreakFlyoutViewModel : FlyoutBaseViewModel, IEditBreakFlyoutViewModel, IDataErrorInfo
    {
        private readonly ITimingServiceClient _timingServiceClient;

        /// <summary>
        /// Maps a bound property name to a rule that returns a message or null. The keys must match
        /// the property names the indexer is asked about.
        /// </summary>
        private readonly Dictionary<string, Func<string>> _validations;
        private int _eventId;
        private int _breakId;
        private string _breakName;
        private TimeSpan _startTime;
        private bool _showStartDays;
        private DateTime _startDate;
        private bool _showEndDays;
        private DateTime _endDate;
        private TimeSpan _endTime;
        /// <summary>
        /// Stays false while Show fills the fields, so the rules return null and no errors appear
        /// for half-loaded values.
        /// </summary>
        private bool _initialized;
        private string _error;

        public EditBreakFlyoutViewModel(ITimingServiceClient timingServiceClient)
        : base("EditBreak", "Edit break", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            _validations = BuildValidations();

            StartDays = new BindableCollection<DateTime>();
            EndDays = new BindableCollection<DateTime>();
        }

        public string BreakName
        {
            get => _breakName;
            set => Set(ref _breakName, value);
        }

        public IObservableCollection<DateTime> StartDays { get; }

        public IObservableCollection<DateTime> EndDays { get; }

        public bool ShowStartDays
        {
            get => _showStartDays;
            set => Set(ref _showStartDays, value);
        }

        public DateTime SelectedStartDay
        {
            // Only the date part is kept, both when set and when read. The time of day comes from
            // StartTime.
            get => _startDate.Date;
            set
            {
                Set(ref _startDate, value.Date);
                NotifyOfPropertyChange(() => CanSaveChanges);
            }
        }

        public TimeSpan StartTime
        {
            get => _startTime;
            set
            {
                Set(ref _startTime, value);
                NotifyOfPropertyChange(() => CanSaveChanges);
                NotifyOfPropertyChange(() => SelectedStartDay);
            }
        }

        /// <summary>
        /// Combines day and time. For example, a day at midnight plus 09:30 gives that day at
        /// 09:30.
        /// </summary>
        public DateTime StartDateTime => SelectedStartDay.Date.Add(StartTime);

        public bool ShowEndDays
        {
            get => _showEndDays;
            set => Set(ref _showEndDays, value);
        }

        public DateTime SelectedEndDay
        {
            get => _endDate.Date;
            set
            {
                Set(ref _endDate, value.Date);
                NotifyOfPropertyChange(() => CanSaveChanges);
            }
        }

        public TimeSpan EndTime
        {
            get => _endTime;
            set
            {
                Set(ref _endTime, value);
                NotifyOfPropertyChange(() => CanSaveChanges);
                NotifyOfPropertyChange(() => SelectedStartDay);
            }
        }

        public DateTime EndDateTime => SelectedEndDay.Date.Add(EndTime);

        public bool CanSaveChanges => true;

        public async Task Show(int eventId, int breakId)
        {
            _initialized = false;
            _eventId = eventId;
            _breakId = breakId;

            var eventSettingsResponse = await _timingServiceClient.GetEventSettings(_eventId);
            // Without settings the day lists and the show flags keep whatever they held before.
            var eventSettings = eventSettingsResponse.Success ? eventSettingsResponse.EventSettings : null;

            if (eventSettings != null)
            {
                ShowStartDays = SetEventDays(eventSettings, StartDays);
                ShowEndDays = SetEventDays(eventSettings, EndDays);
            }

            BreakInfo brk = null;

            // An id of zero or less means a new break, and a failed lookup also falls back to the
            // empty form.
            if (breakId > 0)
            {
                var breakResponse = await _timingServiceClient.GetBreak(eventId, breakId);

                if (breakResponse.Success)
                {
                    brk = breakResponse.Break;
                }
            }

            if (brk == null)
            {
                BreakName = string.Empty;

                // With an empty day list, FirstOrDefault yields DateTime.MinValue.
                SelectedStartDay = StartDays.FirstOrDefault();
                StartTime = TimeSpan.Zero;

                SelectedEndDay = EndDays.FirstOrDefault();
                EndTime = TimeSpan.Zero;
            }
            else
            {
                BreakName = brk.Name;

                // If the break's date is not among the event days, the day becomes
                // DateTime.MinValue while the time of day is still kept.
                SelectedStartDay = StartDays.FirstOrDefault(x => x.Date.Date == brk.StartTime.Date);
                StartTime = brk.StartTime.TimeOfDay;

                SelectedEndDay = EndDays.FirstOrDefault(x => x.Date.Date == brk.EndTime.Date);
                EndTime = brk.EndTime.TimeOfDay;
            }

            IsOpen = true;

            _initialized = true;
            // An empty property name tells bindings that every property changed, so the rules are
            // queried again now that _initialized is true.
            NotifyOfPropertyChange(string.Empty);
        }

        /// <summary>
        /// Fills the list with each date from start to end inclusive. For example, an event ending
        /// two days after it starts gives three entries. It returns whether the day pickers should
        /// be shown.
        /// </summary>
        private static bool SetEventDays(EventSettingsInfo evt, IObservableCollection<DateTime> days)
        {
            days.Clear();

            for (var dt = evt.EventStartDate.Date; dt <= evt.EventEndDate.Date; dt = dt.AddDays(1))
            {
                days.Add(dt);
            }

            return evt.IsMultiDayEvent;
        }

        public async Task SaveChanges()
        {
            // Cleared first so a message from an earlier attempt does not linger.
            Error = null;

            try
            {

                var validationError = _validations
                    .Select(x => x.Value())
                    .FirstOrDefault(x => x != null);

                // Each rule returns null when valid, so the first non-null message stops the save
                // before any service call.
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    Error = validationError;
                    return;
                }

                // The cast gives both branches of the conditional a common type, so one Success
                // and Error check covers both update and add.
                var response = _breakId > 0
                    ? (CommandResponseBase)await _timingServiceClient.UpdateBreak(_eventId, _breakId, BreakName, StartDateTime, EndDateTime)
                    : await _timingServiceClient.AddBreak(_eventId, BreakName, StartDateTime, EndDateTime);

                if (response.Success)
                {
                    IsOpen = false;
                    return;
                }

                Error = response.Error;

            }

            catch (Exception ex)
            {
                // Any exception thrown while validating or calling the service is reported through
                // Error rather than rethrown.
                Error = ex.Message;
            }

        }

        /// <summary>
        /// The rules close over the instance, so they read current values each time they run. The
        /// end rule compares full date-times, so an end equal to the start fails.
        /// </summary>
        private Dictionary<string, Func<string>> BuildValidations()
        {
            return new Dictionary<string, Func<string>>
            {
                {
                    "BreakName", () =>
                        _initialized && string.IsNullOrWhiteSpace(BreakName) ? "Please enter name" : null
                },
                {
                    "EndTime", () =>
                        _initialized && EndDateTime <= StartDateTime ? "End time must be after start time" : null
                }
            };
        }

        /// <summary>
        /// Unknown property names return null, meaning no error for that field.
        /// </summary>
        public string this[string columnName] =>
            _validations.TryGetValue(columnName, out Func<string> value) ? value() : null;

        public string Error
        {
            get => _error;
            // Set raises change notification, so the view shows the message as soon as SaveChanges
            // assigns it.
            private set => Set(ref _error, value);
        }
    }
}
