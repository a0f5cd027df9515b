using System;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using ObriNo.Core.Model;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    /// <summary>
    /// Adds a session to an event, or edits one (a session id of -1 means a new session). The
    /// name, session type, duration and track are edited here; every other setting of an edited
    /// session is saved back as loaded.
    /// </summary>
    public class EditSessionFlyoutViewModel : FlyoutBaseViewModel, IEditSessionFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private int _eventId;
        private int _sessionId;
        private SessionInfo _session;
        private string _sessionName;
        private SessionTypeInfo _selectedSessionType;
        private SessionDuration _duration;
        private TrackInfo _selectedTrack;
        private string _errorMessage;

        public EditSessionFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base("EditSession", "Edit session", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            SessionTypes = new BindableCollection<SessionTypeInfo>();
            Tracks = new BindableCollection<TrackInfo>();
        }

        public IObservableCollection<SessionTypeInfo> SessionTypes { get; }

        public IObservableCollection<TrackInfo> Tracks { get; }

        public string SessionName
        {
            get => _sessionName;
            set
            {
                Set(ref _sessionName, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }

        public SessionTypeInfo SelectedSessionType
        {
            get => _selectedSessionType;
            set
            {
                Set(ref _selectedSessionType, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }

        public SessionDuration Duration
        {
            get => _duration;
            set
            {
                Set(ref _duration, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }

        public TrackInfo SelectedTrack
        {
            get => _selectedTrack;
            set => Set(ref _selectedTrack, value);
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => Set(ref _errorMessage, value);
        }

        public bool CanSaveChanges => !string.IsNullOrWhiteSpace(SessionName) && SelectedSessionType != null && Duration != null && Duration.HasValue;

        public async void Show(int eventId, int sessionId)
        {
            _eventId = eventId;
            _sessionId = sessionId;
            _session = null;
            ErrorMessage = null;
            Header = sessionId < 0 ? "Add session" : "Edit session";
            IsOpen = true;

            try
            {
                var lists = await _timingServiceClient.GetEventSessions(eventId);
                if (lists.Success)
                {
                    SessionTypes.Clear();
                    SessionTypes.AddRange(lists.SessionTypes);
                    Tracks.Clear();
                    Tracks.AddRange(lists.Tracks);
                }

                if (sessionId < 0)
                {
                    SessionName = "New Session";
                    SelectedSessionType = SessionTypes.FirstOrDefault();
                    Duration = SessionDuration.WithTime(TimeSpan.FromMinutes(10));
                    SelectedTrack = Tracks.FirstOrDefault();
                    return;
                }

                var response = await _timingServiceClient.GetSession(sessionId);
                if (!response.Success)
                {
                    ErrorMessage = response.Error;
                    return;
                }

                _session = response.Session;
                SessionName = _session.SessionName;
                SelectedSessionType = SessionTypes.FirstOrDefault(t => t.SessionTypeId == _session.SessionTypeId);
                Duration = SessionDuration.TryParse(_session.Duration, out var duration) ? duration : null;
                SelectedTrack = Tracks.FirstOrDefault(t => t.TrackId == _session.TrackId);
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
            }
        }

        /// <summary>
        /// Saves and closes; a failure keeps the panel open with the service's error.
        /// </summary>
        public async Task SaveChanges()
        {
            ErrorMessage = null;
            var s = _session;
            var data = new UpdateSessionParams
            {
                SessionName = SessionName,
                ScheduledStartTime = s?.ScheduledStartTime ?? DateTime.Now,
                Duration = Duration?.EditValue,
                TrackId = SelectedTrack?.TrackId ?? s?.TrackId ?? 0,
                SessionTypeId = SelectedSessionType.SessionTypeId
            };

            if (s != null)
            {
                data.PointSchemeIds = s.PointsSchemeIds;
                data.GridsToPrint = s.NumGridsToPrint;
                data.ResultsToPrint = s.NumResultsToPrint;
                data.CompetitorResultsToPrint = s.NumCompetitorResultsToPrint;
                data.IntermediateResultInterval = s.IntermediateResultInterval;
                data.ChampRound = s.ChampRound;
                data.ChampPointSchemeIds = s.ChampPointsSchemeIds;
                data.SplitHeatPointsByClass = s.SplitHeatPointsByClass;
                data.SplitChampPointsByClass = s.SplitChampPointsByClass;
                data.GroupIds = s.Groups?.Select(g => g.Id).ToArray();
                data.PublishResults = s.PublishResults;
                data.GridTypeInfo = s.GridType;
                data.SplitGridByClass = s.SplitGridByClass;
                data.SplitGridBySubClass = s.SplitGridBySubClass;
                data.ExpectAllInGroups = s.ExpectAllInGroups;
                data.AutoAssignTx = s.AutoAssignTx;
                data.MergeId = s.QualifyingMerge?.Id ?? 0;
                data.QualifyingGroups = s.MergeQualifyingGroups;
                data.ChampionshipSessionType = s.ChampionshipSessionType;
                data.FirstTimedLapNumber = s.FirstTimedLapNumber;
                data.SyncGridsWithSessionId = s.SyncGridsWithSessionId;
                data.SyncKartAssignmentsWithSessionId = s.SyncKartAssignmentsWithSessionId;
                data.HideUnknownTxpOnResult = s.HideUnknownTxpOnResult;
                data.SeparateResultByClass = s.SeparateResultByClass;
            }

            try
            {
                var success = false;
                string error;
                if (_sessionId < 0)
                {
                    var added = await _timingServiceClient.AddSession(_eventId, data);
                    success = added.Success;
                    error = added.Error;
                }
                else
                {
                    var updated = await _timingServiceClient.UpdateSession(_sessionId, data);
                    success = updated.Success;
                    error = updated.Error;
                }

                if (success)
                {
                    IsOpen = false;
                }
                else
                {
                    ErrorMessage = error;
                }
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
            }
        }
    }
}
