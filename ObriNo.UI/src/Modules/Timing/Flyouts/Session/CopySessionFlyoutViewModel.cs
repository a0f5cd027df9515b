/*
 * Drives a flyout that copies an existing timing session under a new name, start and duration.
 * Show must run first: it stores the event and session ids, opens the flyout, loads the source
 * session through the timing service client and fills in default values. The bound properties then
 * raise change notifications for CanCreateSession, and the indexer gives per-field validation
 * messages. CreateSession joins the chosen day with the chosen time of day, sends the copy request
 * and closes the flyout only when the service reports success.
 */
using System;
using System.ComponentModel;
using System.Linq;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
	public class CopySessionFlyoutViewModel : FlyoutBaseViewModel, ICopySessionFlyoutViewModel, IDataErrorInfo
	{
		private readonly ITimingServiceClient _timingServiceClient;
		private int _eventId;
		private int _sessionId;
		private SessionDuration _duration;
		private string _sessionName;
		private DateTime _startDateTime;
		private bool _showStartDays;
		private DateTime _startDate;
		private bool _copyKarts;
		private bool _copyCompetitors;

		public CopySessionFlyoutViewModel(ITimingServiceClient timingServiceClient)
			: base("CopySession", "Copy session", Position.Left)
		{
			_timingServiceClient = timingServiceClient;
			StartDays = new BindableCollection<DateTime>();
		}

		/// <summary>
		/// The flyout opens before the load finishes. If GetSession does not succeed, nothing is
		/// reset, so any values left from an earlier Show stay in place.
		/// </summary>
		public async void Show(int eventId, int sessionId)
		{
			_eventId = eventId;
			_sessionId = sessionId;

			IsOpen = true;

			var session = await _timingServiceClient.GetSession(_sessionId);
			if (session.Success)
			{
				// Set default values for new session
				SessionName = $"{session.Session.SessionName} - copy";

				SessionDuration duration;
				// When the stored duration text cannot be parsed, Duration keeps its previous
				// value rather than being cleared.
				if (SessionDuration.TryParse(session.Session.Duration, out duration))
				{
					Duration = duration;
				}

				// Set different start date time so that if they press create session the session
				// will automatically be in the future.
				var startDateTime = session.Session.ScheduledStartTime ?? DateTime.Now;
				// A past or missing scheduled start becomes the current time moved on to a minute
				// boundary, so accepting the defaults gives a future start. A future scheduled
				// start is kept as it is.
				_startDateTime = startDateTime <= DateTime.Now ? DateTime.Now.RoundToNextMinute() : startDateTime;

				// Set up start days for event.
				ShowStartDays = session.IsMultiDayEvent;
				StartDays.Clear();
				// Adds one entry per calendar day from event start to event end, both included. A
				// three-day event gives three entries.
				for (var day = session.EventStartDate.Date; day <= session.EventEndDate.Date; day = day.AddDays(1))
				{
					StartDays.Add(day);
				}

				// This day may lie outside StartDays. For a multi-day event that keeps
				// CanCreateSession false until the user picks a listed day.
				SelectedStartDay = _startDateTime.Date;

				NotifyOfPropertyChange(() => StartTime);
				NotifyOfPropertyChange(() => StartDays);

				CopyCompetitors = true;
				CopyKarts = false;

				NotifyOfPropertyChange(() => CanCreateSession);
			}
		}


		public string SessionName
		{
			get { return _sessionName; }
			set
			{
				Set(ref _sessionName, value);
				NotifyOfPropertyChange(() => CanCreateSession);
			}
		}

		public TimeSpan StartTime
		{
			// Only the time of day from _startDateTime is used. CreateSession takes the date from
			// SelectedStartDay.
			get { return _startDateTime.TimeOfDay; }
			set
			{
				// Set the time on the _startDateTime.
				_startDateTime = _startDateTime.Date + value;
                NotifyOfPropertyChange(() => StartTime);
                NotifyOfPropertyChange(() => CanCreateSession);
			}
		}

		public IObservableCollection<DateTime> StartDays { get; private set; }

		public bool ShowStartDays
		{
			get { return _showStartDays; }
			set { Set(ref _showStartDays, value); }
		}

		public DateTime SelectedStartDay
		{
			get { return _startDate.Date; }
			set
			{
				Set(ref _startDate, value.Date);
				NotifyOfPropertyChange(() => CanCreateSession);
				NotifyOfPropertyChange(() => StartDays);
			}
		}

		public SessionDuration Duration
		{
			get { return _duration; }
			set
			{
				Set(ref _duration, value);
				NotifyOfPropertyChange(() => CanCreateSession);
			}
		}

		public bool CopyCompetitors
		{
			get { return _copyCompetitors; }
			set
			{
				Set(ref _copyCompetitors, value);
				NotifyOfPropertyChange(() => CopyKarts);
				NotifyOfPropertyChange(() => CanCreateSession);
			}
		}

		public bool CopyKarts
		{
			// Karts count as copied only while competitors are also copied. This is why the
			// CopyCompetitors setter also raises a change for CopyKarts.
			get => _copyKarts && _copyCompetitors;
			set
			{
				Set(ref _copyKarts, value);
				NotifyOfPropertyChange(() => CanCreateSession);
			}
		}

		public async void CreateSession()
		{
			// For example, a second event day with StartTime 14:30 gives that day at 14:30,
			// whatever date _startDateTime holds.
			var startTime = SelectedStartDay.Date.Add(_startDateTime.TimeOfDay);

			var response = await _timingServiceClient.CopySession(_eventId, _sessionId, SessionName, startTime, Duration.EditValue, CopyCompetitors, CopyKarts);
			// On failure the flyout stays open and no message is shown.
			if (response.Success)
			{
				IsOpen = false;
			}
		}

		public bool CanCreateSession
		{
			get
			{
				// A blank name, a null or valueless duration, or (for multi-day events only) a day
				// not in StartDays each disable creation.
				return !string.IsNullOrWhiteSpace(SessionName)
				       && Duration != null && Duration.HasValue
					   && (!ShowStartDays || StartDays.Contains(SelectedStartDay));
			}
		}
		
		#region Implementation of IDataErrorInfo

		public string this[string columnName]
		{
			get
			{
				switch (columnName)
				{
					case nameof(SessionName):
						if (String.IsNullOrWhiteSpace(SessionName))
						{
							return "Please enter session name";
						}
						break;
					case nameof(Duration):
						// A null Duration gives no message here, although CanCreateSession still
						// treats it as invalid.
						if (Duration != null && !Duration.HasValue)
						{
							return "Duration must have a value.";
						}
						break;
					case nameof(SelectedStartDay):
					case nameof(StartDays):
						if (ShowStartDays && !StartDays.Contains(SelectedStartDay))
						{
							return "Please select day.";
						}
						break;
				}

				// Null means the field has no error.
				return null;
			}
		}

		public string Error { get; private set; }

        #endregion
    }
}
