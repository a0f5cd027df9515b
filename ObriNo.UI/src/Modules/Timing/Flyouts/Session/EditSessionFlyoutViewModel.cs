/*
 * Loads everything the session flyout needs from the timing service client and writes the edited
 * session back. Show opens the panel at once and then fills the shared lists: session types,
 * tracks, point schemes, groups, start days, grid types and other sessions. It then copies either
 * the loaded session's values or a blank SessionInfo's defaults into the properties. Each grid
 * type gets its own options view model built from that same session. SaveChanges lets the selected
 * one write its part into the UpdateSessionParams before the add or update call. Exceptions caught
 * in either method are shown through ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    /// <summary>
    /// Adds a session to an event, or edits one (a session id of -1 means a new session): its
    /// name, type, day, duration and track, points, groups, grid type and options, result
    /// tiebreaks, printing, live results and the sessions its grids and kart assignments follow.
    /// Whether all in its groups are expected and transponders assigned is kept as loaded unless
    /// the no-grid options set it.
    /// </summary>
    public class EditSessionFlyoutViewModel : FlyoutBaseViewModel, IEditSessionFlyoutViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Set by Show and read by SaveChanges; a negative session id means SaveChanges adds to
        /// this event.
        /// </summary>
        private int _eventId;
        private int _sessionId;
        /// <summary>
        /// The session as loaded, or null while adding. SaveChanges falls back on it for the start
        /// time of day, the track and the group flags.
        /// </summary>
        private SessionInfo _session;
        private string _sessionName;
        private SessionTypeInfo _selectedSessionType;
        private SessionDuration _duration;
        private TrackInfo _selectedTrack;
        private string _errorMessage;
        private DateTime _selectedStartDay;
        private bool _splitHeatPointsByClass;
        private bool _splitChampPointsByClass;
        private short? _champRound;
        private bool _separateResultByClass;
        private GridTypeViewModel _selectedGridType;
        private ResultTiebreaksViewModel _resultTiebreaks;
        private short _numberOfGridSheets;
        private short _numberOfResults;
        private short _numberOfCompetitorResults;
        private bool _enableIntermediateResults;
        private short _intermediateResultInterval;
        private int _firstTimedLapNumber;
        private bool _showLiveResults;
        private bool _showUnknownTxpOnResult;
        private int? _numberOfLapsToCountForAverageLapTime;
        private EnumItemViewModel<ChampionshipSessionType> _selectedChampionshipSessionType;
        private SessionListInfo _selectedSyncGridsWithSession;
        private SessionListInfo _selectedSyncKartAssignmentsWithSession;

        /// <summary>
        /// The flyout opens on the left. The lists are created once here and refilled on every
        /// Show, so the bindings to them stay valid.
        /// </summary>
        public EditSessionFlyoutViewModel(ITimingServiceClient timingServiceClient)
            : base("EditSession", "Edit session", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            SessionTypes = new BindableCollection<SessionTypeInfo>();
            Tracks = new BindableCollection<TrackInfo>();
            StartDays = new BindableCollection<DateTime>();
            PointSchemes = new BindableCollection<PointSchemeInfo>();
            SelectedPointSchemes = new BindableCollection<PointSchemeInfo>();
            SelectedChampPointSchemes = new BindableCollection<PointSchemeInfo>();
            Groups = new BindableCollection<CompetitorGroupInfo>();
            SelectedGroups = new BindableCollection<CompetitorGroupInfo>();
            GridTypes = new BindableCollection<GridTypeViewModel>();
            ChampionshipSessionTypes = EnumItemViewModel.All<ChampionshipSessionType>();
            SyncGridsWithSessions = new BindableCollection<SessionListInfo>();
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

        public IObservableCollection<DateTime> StartDays { get; }
        public DateTime SelectedStartDay { get => _selectedStartDay; set => Set(ref _selectedStartDay, value); }

        public IObservableCollection<PointSchemeInfo> PointSchemes { get; }
        public IObservableCollection<PointSchemeInfo> SelectedPointSchemes { get; }
        public bool SplitHeatPointsByClass { get => _splitHeatPointsByClass; set => Set(ref _splitHeatPointsByClass, value); }
        /// <summary>
        /// Heat and championship points pick from the same scheme list but keep separate
        /// selections.
        /// </summary>
        public IObservableCollection<PointSchemeInfo> ChampPointSchemes => PointSchemes;
        public IObservableCollection<PointSchemeInfo> SelectedChampPointSchemes { get; }
        public bool SplitChampPointsByClass { get => _splitChampPointsByClass; set => Set(ref _splitChampPointsByClass, value); }
        public short? ChampRound { get => _champRound; set => Set(ref _champRound, value); }

        public IObservableCollection<CompetitorGroupInfo> Groups { get; }
        public IObservableCollection<CompetitorGroupInfo> SelectedGroups { get; }
        public bool SeparateResultByClass { get => _separateResultByClass; set => Set(ref _separateResultByClass, value); }

        /// <summary>
        /// No grid first, then the service's grid types, each with the options it is set by.
        /// </summary>
        public IObservableCollection<GridTypeViewModel> GridTypes { get; }

        /// <summary>
        /// GridTypeOptions depends on this, so its change is raised too, and the view swaps to the
        /// chosen type's options.
        /// </summary>
        public GridTypeViewModel SelectedGridType
        {
            get => _selectedGridType;
            set
            {
                Set(ref _selectedGridType, value);
                NotifyOfPropertyChange(nameof(GridTypeOptions));
            }
        }

        /// <summary>
        /// Null when no grid type is selected.
        /// </summary>
        public GridTypeOptionsViewModelBase GridTypeOptions => SelectedGridType?.GridTypeOptions;
        public ResultTiebreaksViewModel ResultTiebreaks { get => _resultTiebreaks; set => Set(ref _resultTiebreaks, value); }

        public short NumberOfGridSheets { get => _numberOfGridSheets; set => Set(ref _numberOfGridSheets, value); }
        public short NumberOfResults { get => _numberOfResults; set => Set(ref _numberOfResults, value); }
        public short NumberOfCompetitorResults { get => _numberOfCompetitorResults; set => Set(ref _numberOfCompetitorResults, value); }
        public bool EnableIntermediateResults { get => _enableIntermediateResults; set => Set(ref _enableIntermediateResults, value); }
        public short IntermediateResultInterval { get => _intermediateResultInterval; set => Set(ref _intermediateResultInterval, value); }
        public int FirstTimedLapNumber { get => _firstTimedLapNumber; set => Set(ref _firstTimedLapNumber, value); }
        public bool ShowLiveResults { get => _showLiveResults; set => Set(ref _showLiveResults, value); }
        public bool ShowUnknownTxpOnResult { get => _showUnknownTxpOnResult; set => Set(ref _showUnknownTxpOnResult, value); }
        public int? NumberOfLapsToCountForAverageLapTime { get => _numberOfLapsToCountForAverageLapTime; set => Set(ref _numberOfLapsToCountForAverageLapTime, value); }

        public List<EnumItemViewModel<ChampionshipSessionType>> ChampionshipSessionTypes { get; }
        public EnumItemViewModel<ChampionshipSessionType> SelectedChampionshipSessionType { get => _selectedChampionshipSessionType; set => Set(ref _selectedChampionshipSessionType, value); }

        /// <summary>
        /// None first, then the event's other sessions; both choices read the same list.
        /// </summary>
        public IObservableCollection<SessionListInfo> SyncGridsWithSessions { get; }
        public SessionListInfo SelectedSyncGridsWithSession { get => _selectedSyncGridsWithSession; set => Set(ref _selectedSyncGridsWithSession, value); }
        public IObservableCollection<SessionListInfo> SyncKartAssignmentsWithSessions => SyncGridsWithSessions;
        public SessionListInfo SelectedSyncKartAssignmentsWithSession { get => _selectedSyncKartAssignmentsWithSession; set => Set(ref _selectedSyncKartAssignmentsWithSession, value); }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => Set(ref _errorMessage, value);
        }

        /// <summary>
        /// Caliburn.Micro uses this by convention to guard the SaveChanges action. It needs a
        /// non-blank name, a session type and a duration that reports HasValue. Only the name,
        /// session type and duration setters re-raise it.
        /// </summary>
        public bool CanSaveChanges => !string.IsNullOrWhiteSpace(SessionName) && SelectedSessionType != null && Duration != null && Duration.HasValue;

        public async void Show(int eventId, int sessionId)
        {
            _eventId = eventId;
            _sessionId = sessionId;
            _session = null;
            ErrorMessage = null;
            // The panel is opened before any data arrives, so the lists and fields fill in as the
            // awaited calls return.
            Header = sessionId < 0 ? "Add session" : "Edit session";
            IsOpen = true;

            try
            {
                var lists = await _timingServiceClient.GetEventSessions(eventId);
                // If the lists call fails, the session types, tracks and point schemes from the
                // previous Show are kept.
                if (lists.Success)
                {
                    SessionTypes.Clear();
                    SessionTypes.AddRange(lists.SessionTypes);
                    Tracks.Clear();
                    Tracks.AddRange(lists.Tracks);
                    PointSchemes.Clear();
                    PointSchemes.AddRange(lists.PointSchemes);
                }

                Groups.Clear();
                // A missing group list is treated as empty. The same fallback is used below for
                // sessions, grid types and tiebreaks.
                Groups.AddRange((await _timingServiceClient.GetCompetitorGroups(eventId)).CompetitorGroups ?? new CompetitorGroupInfo[0]);
                var evt = (await _timingServiceClient.FindEvent(eventId)).Event;
                var sessions = (await _timingServiceClient.GetEventSessionList(eventId)).Sessions ?? new SessionListInfo[0];
                StartDays.Clear();
                // One entry per day of the event, as the copy panel lists them, and each day a
                // session is scheduled on outside them, as the start-times flyout joins them.
                var days = new List<DateTime>();
                // Both ends are truncated to midnight and the loop is inclusive. A three-day event
                // gives three entries, and an end date before the start date gives none.
                for (var day = evt.EventDate.Date; day <= evt.EventEndDate.Date; day = day.AddDays(1))
                {
                    days.Add(day);
                }

                // Distinct drops session days already in the range, and OrderBy sorts the result.
                // A three-day event with one session scheduled two days after its end gives four
                // days.
                StartDays.AddRange(days.Concat(sessions.Where(x => x.ScheduledStartTime.HasValue).Select(x => x.ScheduledStartTime.Value.Date)).Distinct().OrderBy(d => d));
                var gridTypes = (await _timingServiceClient.GetGridTypes()).GridTypes ?? new GridTypeInfo[0];
                var tiebreaks = (await _timingServiceClient.GetGridTiebreaks()).GridTiebreaks ?? new GridTiebreakInfo[0];

                // A negative id is an add. The name, type, duration and track get fixed starting
                // values, with a 10-minute duration and the first type and track in the lists.
                if (sessionId < 0)
                {
                    SessionName = "New Session";
                    SelectedSessionType = SessionTypes.FirstOrDefault();
                    Duration = SessionDuration.WithTime(TimeSpan.FromMinutes(10));
                    SelectedTrack = Tracks.FirstOrDefault();
                }
                else
                {
                    var response = await _timingServiceClient.GetSession(sessionId);
                    // On failure the error is shown and none of the fields below are filled.
                    if (!response.Success)
                    {
                        ErrorMessage = response.Error;
                        return;
                    }

                    _session = response.Session;
                    SessionName = _session.SessionName;
                    SelectedSessionType = SessionTypes.FirstOrDefault(t => t.SessionTypeId == _session.SessionTypeId);
                    // A duration string that does not parse leaves Duration null, which keeps
                    // CanSaveChanges false until one is entered.
                    Duration = SessionDuration.TryParse(_session.Duration, out var duration) ? duration : null;
                    SelectedTrack = Tracks.FirstOrDefault(t => t.TrackId == _session.TrackId);
                }

                // A new session starts from a session's defaults.
                var s = _session ?? new SessionInfo();
                // A new session, or one with no scheduled time, starts on today's date.
                var startDay = (s.ScheduledStartTime ?? DateTime.Today).Date;
                // The day is kept only if it is one of the listed days, otherwise the first listed
                // day is chosen. With no days listed it is kept as is, for example today for a new
                // session outside the event.
                SelectedStartDay = StartDays.Count == 0 || StartDays.Contains(startDay) ? startDay : StartDays.First();
                SelectedPointSchemes.Clear();
                // Matching uses == true so a null id list on the session selects nothing instead
                // of throwing.
                SelectedPointSchemes.AddRange(PointSchemes.Where(p => s.PointsSchemeIds?.Contains(p.PointSchemeId) == true));
                SplitHeatPointsByClass = s.SplitHeatPointsByClass;
                SelectedChampPointSchemes.Clear();
                SelectedChampPointSchemes.AddRange(PointSchemes.Where(p => s.ChampPointsSchemeIds?.Contains(p.PointSchemeId) == true));
                SplitChampPointsByClass = s.SplitChampPointsByClass;
                ChampRound = s.ChampRound;
                SelectedGroups.Clear();
                // Groups are matched by id against the loaded group list, so a session group not
                // in that list is dropped.
                SelectedGroups.AddRange(Groups.Where(g => s.Groups?.Any(sg => sg.Id == g.Id) == true));
                SeparateResultByClass = s.SeparateResultByClass;
                GridTypes.Clear();
                GridTypes.Add(new GridTypeViewModel { Name = "<none>", GridTypeOptions = new NoGridTypeOptionsViewModel(s, Groups.Count) });
                GridTypes.AddRange(gridTypes.Select(t => new GridTypeViewModel { GridTypeId = t.GridTypeId, Name = t.Name, GridTypeOptions = GridTypeOptionsFor(t, s, sessions, tiebreaks) }));
                SelectedGridType = GridTypes.FirstOrDefault(t => t.GridTypeId == (s.GridType?.GridTypeId ?? 0));
                // The three stored tiebreak ids are shown against the full tiebreak list.
                ResultTiebreaks = new ResultTiebreaksViewModel(tiebreaks, s.ResultTiebreak1Id, s.ResultTiebreak2Id, s.ResultTiebreak3Id);
                NumberOfGridSheets = s.NumGridsToPrint;
                NumberOfResults = s.NumResultsToPrint;
                NumberOfCompetitorResults = s.NumCompetitorResultsToPrint;
                // A stored interval of 0 shows as disabled. SaveChanges writes 0 back whenever the
                // box is unticked, so the interval typed in is then dropped.
                EnableIntermediateResults = s.IntermediateResultInterval > 0;
                IntermediateResultInterval = s.IntermediateResultInterval;
                FirstTimedLapNumber = s.FirstTimedLapNumber;
                ShowLiveResults = s.PublishResults;
                // The service stores the opposite flag, so it is inverted here and again on save.
                ShowUnknownTxpOnResult = !s.HideUnknownTxpOnResult;
                NumberOfLapsToCountForAverageLapTime = s.NumberOfLapsToCountForAverageLapTime;
                SelectedChampionshipSessionType = ChampionshipSessionTypes.FirstOrDefault(t => t.Item == s.ChampionshipSessionType);
                SyncGridsWithSessions.Clear();
                SyncGridsWithSessions.Add(new SessionListInfo { Name = "<none>" });
                // Only sessions, not merges, can be synced with, and the session being edited is
                // left out so it cannot follow itself.
                SyncGridsWithSessions.AddRange(sessions.Where(x => x.Type == SessionListTypeInfo.Session && x.Id != sessionId));
                SelectedSyncGridsWithSession = SyncGridsWithSessions.FirstOrDefault(x => x.Id == (s.SyncGridsWithSessionId ?? 0));
                SelectedSyncKartAssignmentsWithSession = SyncGridsWithSessions.FirstOrDefault(x => x.Id == (s.SyncKartAssignmentsWithSessionId ?? 0));
            }
            catch (Exception e)
            {
                // Whatever had been filled before the exception stays in place.
                ErrorMessage = e.Message;
            }
        }

        private static GridTypeOptionsViewModelBase GridTypeOptionsFor(GridTypeInfo gridType, SessionInfo session, SessionListInfo[] sessions, IEnumerable<GridTiebreakInfo> tiebreaks)
        {
            // Grid type 5 takes its grid from a merge's result; the others are calculated from the
            // event's other sessions and its merges, broken by tiebreaks of the type's category.
            if (gridType.GridTypeId == 5)
            {
                // The merge-result options see all sessions but are offered only the merges. A
                // null list of qualifying groups becomes an empty array.
                return new MergeResultGridTypeOptionsViewModel(session, sessions, sessions.Where(x => x.Type == SessionListTypeInfo.Merge),
                    session.QualifyingMerge, session.MergeQualifyingGroups ?? new string[0]);
            }

            // The filter reads as a merge, or a session other than this one, since && binds
            // tighter than ||. Tiebreaks are limited to this grid type's category.
            return new CalculatedGridTypeOptionsViewModel(session, sessions, gridType.GridTypeId,
                x => x.Type == SessionListTypeInfo.Merge || x.Type == SessionListTypeInfo.Session && x.Id != session.SessionId, true,
                tiebreaks.Where(t => t.Category == gridType.TiebreakCategory), Enumerable.Empty<SessionListInfo>(), true);
        }

        /// <summary>
        /// Saves and closes; a failure keeps the panel open with the service's error.
        /// </summary>
        public async Task SaveChanges()
        {
            ErrorMessage = null;
            if (SelectedGridType?.GridTypeId > 0 && !SelectedGridType.GridTypeOptions.IsValid())
            {
                ErrorMessage = "The grid's options are not complete";
                return;
            }

            // Null when adding, so every field that falls back on it takes the fallback.
            var s = _session;
            // With no tiebreak view model, all three ids are sent as null.
            var tiebreakIds = ResultTiebreaks?.Ids ?? new int?[3];
            var data = new UpdateSessionParams
            {
                SessionName = SessionName,
                ScheduledStartTime = SelectedStartDay.Date + (s?.ScheduledStartTime ?? DateTime.Now).TimeOfDay,
                Duration = Duration?.EditValue,
                TrackId = SelectedTrack?.TrackId ?? s?.TrackId ?? 0,
                SessionTypeId = SelectedSessionType.SessionTypeId,
                PointSchemeIds = SelectedPointSchemes.Select(p => p.PointSchemeId).ToArray(),
                SplitHeatPointsByClass = SplitHeatPointsByClass,
                ChampPointSchemeIds = SelectedChampPointSchemes.Select(p => p.PointSchemeId).ToArray(),
                SplitChampPointsByClass = SplitChampPointsByClass,
                ChampRound = ChampRound,
                GroupIds = SelectedGroups.Select(g => g.Id).ToArray(),
                SeparateResultByClass = SeparateResultByClass,
                // The grid type's options fill in the rest of the grid below.
                GridTypeInfo = SelectedGridType?.GridTypeId > 0 ? new SessionGridTypeInfo { GridTypeId = SelectedGridType.GridTypeId } : null,
                ExpectAllInGroups = s?.ExpectAllInGroups,
                AutoAssignTx = s?.AutoAssignTx,
                ResultTiebreak1Id = tiebreakIds[0],
                ResultTiebreak2Id = tiebreakIds[1],
                ResultTiebreak3Id = tiebreakIds[2],
                GridsToPrint = NumberOfGridSheets,
                ResultsToPrint = NumberOfResults,
                CompetitorResultsToPrint = NumberOfCompetitorResults,
                // An interval of 0 prints no intermediate results.
                IntermediateResultInterval = EnableIntermediateResults ? IntermediateResultInterval : (short)0,
                FirstTimedLapNumber = FirstTimedLapNumber,
                PublishResults = ShowLiveResults,
                HideUnknownTxpOnResult = !ShowUnknownTxpOnResult,
                NumberOfLapsToCountForAverageLapTime = NumberOfLapsToCountForAverageLapTime,
                ChampionshipSessionType = SelectedChampionshipSessionType?.Item ?? ChampionshipSessionType.None,
                SyncGridsWithSessionId = SelectedSyncGridsWithSession?.Id > 0 ? SelectedSyncGridsWithSession.Id : (int?)null,
                SyncKartAssignmentsWithSessionId = SelectedSyncKartAssignmentsWithSession?.Id > 0 ? SelectedSyncKartAssignmentsWithSession.Id : (int?)null
            };

            try
            {
                SelectedGridType?.GridTypeOptions.SaveChanges(data);
                var success = false;
                string error;
                // This uses the id from the last Show, so a negative one adds to the stored event
                // and any other updates that session.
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

                // Only success closes the panel; otherwise it stays open with the service's error
                // shown.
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
