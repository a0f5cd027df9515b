/*
 * Loads an arrive-and-drive event from the timing service into a flyout on the left and lets the
 * user change its name and date, then writes the whole event back. Show must run before Save,
 * since it fills the held event record from which Save copies every other setting. CanSave stays
 * false until that load succeeds. Failures of either call are shown through ErrorMessage, and only
 * a successful save closes the flyout.
 */
using System;
using System.Threading.Tasks;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive.Flyouts
{
    /// <summary>
    /// Edits an arrive-and-drive event's name and date; every other setting of the event is saved
    /// back as loaded.
    /// </summary>
    public class EditArriveAndDriveEventInfoFlyoutViewModel : FlyoutBaseViewModel, IEditArriveAndDriveEventInfoFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// The event as last loaded by Show, or null while loading or after a failed load; Save
        /// resends all of its fields except the name and dates.
        /// </summary>
        private EventInfo _event;
        private string _eventName;
        private DateTime _eventDate;
        private string _errorMessage;

        public EditArriveAndDriveEventInfoFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base("EditArriveAndDriveEvent", "Edit event", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
        }

        public string EventName
        {
            get => _eventName;
            set
            {
                Set(ref _eventName, value);
                // CanSave depends on the name, so bindings on it must be told each time the name
                // changes.
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public DateTime EventDate
        {
            get => _eventDate;
            set => Set(ref _eventDate, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => Set(ref _errorMessage, value);
        }

        public bool CanSave => _event != null && !string.IsNullOrWhiteSpace(EventName);

        public async Task Show(int eventId)
        {
            ErrorMessage = null;
            // Cleared before the request so that a failed load leaves no stale event for Save to
            // write back.
            _event = null;
            var response = await _timingServiceClient.FindEvent(eventId);
            if (response.Success)
            {
                _event = response.Event;
                EventName = _event.Name;
                EventDate = _event.EventDate;
            }
            else
            {
                ErrorMessage = response.Error;
            }

            // Raised here because _event changes without going through a property setter; after a
            // failed load CanSave is false because _event is null.
            NotifyOfPropertyChange(nameof(CanSave));
            // The flyout opens even when the load fails, so the error can be read in it.
            IsOpen = true;
        }

        public async Task Save()
        {
            ErrorMessage = null;
            var e = _event;
            try
            {
                // A one-day event keeps its end on its day.
                var endDate = e.EventEndDate.Date == e.EventDate.Date ? EventDate : e.EventEndDate;
                // Example: an event running from day 3 to day 3 and moved to day 10 is sent with
                // day 10 as both start and end, while a day 3 to day 5 event keeps day 5 as its
                // end.
                var response = await _timingServiceClient.UpdateEvent(e.EventId, EventName, EventDate, endDate, e.PromoterId, e.TrackId, e.IsTeamEvent,
                    e.PublishLiveResults, e.ResultsEventCode, e.KartAssignmentType, e.RetainKartAcrossSessions, e.UseTransponderMap, e.EventOfficials,
                    e.EventReportImageFullName, e.EventReportFooterImage, e.ShowInWebsiteEventList, e.CompetitorType, e.PrimaryTimingSource,
                    e.NumberDisplayMode, e.UkartEventId, e.PublishScheduledStartTimes, e.QualifyingSessionPercentageThreshold, e.PublishNotifications,
                    e.PublishSessionRunningTime);
                if (response.Success)
                {
                    IsOpen = false;
                }
                else
                {
                    ErrorMessage = response.Error;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the call are reported like a failed response and leave the
                // flyout open.
                ErrorMessage = ex.Message;
            }
        }
    }
}
