/*
 * Holds the settings for a one-page "arrive and drive" event template and sends them to the timing
 * service. Initialize loads the template's stored settings through ITimingServiceClient, fills the
 * track, class and kart-assignment lists, picks default selections and puts the page into either
 * single-session or individual-session mode. The view edits the bound properties, and CanGoForward
 * and the IDataErrorInfo indexer check only the values the current mode needs. CreateSessions
 * packs the current state into one CreateArriveAndDrive call and returns its outcome as a tuple.
 * Initialize has to run first, because CreateSessions dereferences the selections it sets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Import;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using ObriNoService.Contracts.Dto.Import;

namespace ObriNo.UI.Modules.Events.Templates
{

    public class ItemViewModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Implements IDataErrorInfo so bound editors can ask the indexer for a per-property validation
    /// message.
    /// </summary>
    public class ArriveAndDriveTemplateViewModel : NotifyObject, ITemplateViewModel, IDataErrorInfo
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private TrackViewModel _selectedTrack;
        private TimeSpan _startTime;
        private SessionDuration _defaultRunDuration;
        private int _delayBetweenSessions;
        private SessionDuration _sessionDuration;
        private bool _runSingleSession;
        private bool _runIndividualSessions;
        private int _hideCompeitorAfter;
        private EnumItemViewModel<KartAssignmentType> _selectedKartAssignment;
        /// <summary>
        /// Set only by Initialize and passed unchanged to CreateArriveAndDrive, so it links the
        /// created event to the booking the template was opened for.
        /// </summary>
        private string _externalEventBookingId;
        private RaceClassInfo _selectedClasse;
        private bool _showTracksPanel;
        private bool _showClassesPanel;
        private bool _autoPrintResult;
        private bool _autoPrintLaptimes;
        private bool _publishResultsToWeb;
        private string _errorMessage;

        public string Name => "Arrive and drive";

        public ArriveAndDriveTemplateViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;
            Tracks = new BindableCollection<TrackViewModel>();
            Classes = new BindableCollection<RaceClassInfo>();
            KartAssignments = new BindableCollection<EnumItemViewModel<KartAssignmentType>>();
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set => this.Set(ref _errorMessage, value);
        }

        public IObservableCollection<TrackViewModel> Tracks { get; private set; }
        public IObservableCollection<RaceClassInfo> Classes { get; private set; }
        public IObservableCollection<EnumItemViewModel<KartAssignmentType>> KartAssignments { get; private set; }

        public TrackViewModel SelectedTrack
        {
            get
            {
                return _selectedTrack;
            }
            set
            {
                this.Set(ref _selectedTrack, value);
            }
        }

        public RaceClassInfo SelectedClasse
        {
            get
            {
                return _selectedClasse;
            }
            set
            {
                this.Set(ref _selectedClasse, value);
            }
        }

        public bool ShowTracksPanel
        {
            get
            {
                return _showTracksPanel;
            }
            set
            {
                this.Set(ref _showTracksPanel, value);
            }
        }

        public bool ShowClassesPanel
        {
            get
            {
                return _showClassesPanel;
            }
            set
            {
                this.Set(ref _showClassesPanel, value);
            }
        }

        public EnumItemViewModel<KartAssignmentType> SelectedKartAssignment
        {
            get
            {
                return _selectedKartAssignment;
            }
            set
            {
                this.Set(ref _selectedKartAssignment, value);
            }
        }
        public TimeSpan StartTime
        {
            get
            {
                return _startTime;
            }
            set
            {
                this.Set(ref _startTime, value);
            }
        }

        public SessionDuration DefaultRunDuration
        {
            get
            {
                return _defaultRunDuration;
            }
            set
            {
                this.Set(ref _defaultRunDuration, value);
            }
        }

        public int HideCompeitorAfter
        {
            get
            {
                return _hideCompeitorAfter;
            }
            set
            {
                this.Set(ref _hideCompeitorAfter, value);
            }
        }

        public bool RunIndividualSessions
        {
            get
            {
                return _runIndividualSessions;
            }
            set
            {
                this.Set(ref _runIndividualSessions, value);
                // The Show* properties are computed and have no backing field or notification of
                // their own. Without these calls, bound panels would not appear or hide when the
                // mode changes.
                NotifyOfPropertyChange("ShowIndividualSessionOptions");
                NotifyOfPropertyChange("ShowSingleSessionOptions");
                NotifyOfPropertyChange("ShowPublishResultsToWeb");
            }
        }

        public bool ShowIndividualSessionOptions => RunIndividualSessions;

        public bool RunSingleSession
        {
            get
            {
                return _runSingleSession;
            }
            set
            {
                this.Set(ref _runSingleSession, value);
                // Mirrors the RunIndividualSessions setter, but raises ShowAutoPrintResult because
                // that flag is derived from RunSingleSession.
                NotifyOfPropertyChange("ShowIndividualSessionOptions");
                NotifyOfPropertyChange("ShowSingleSessionOptions");
                NotifyOfPropertyChange("ShowAutoPrintResult");
            }
        }

        public bool ShowSingleSessionOptions => RunSingleSession;

        public SessionDuration SessionDuration
        {
            get
            {
                return _sessionDuration;
            }
            set
            {
                this.Set(ref _sessionDuration, value);
            }
        }

        public int DelayBetweenSessions
        {
            get
            {
                return _delayBetweenSessions;
            }
            set
            {
                this.Set(ref _delayBetweenSessions, value);
            }
        }

        /// <summary>
        /// Auto-print of results is offered only when the page is not in single-session mode.
        /// CreateSessions also sends AutoPrintResult as false unless RunIndividualSessions is set.
        /// </summary>
        public bool ShowAutoPrintResult => !RunSingleSession;

        public bool AutoPrintResult
        {
            get
            {
                return _autoPrintResult;
            }
            set
            {
                this.Set(ref _autoPrintResult, value);
            }
        }

        public bool AutoPrintLaptimes
        {
            get
            {
                return _autoPrintLaptimes;
            }
            set
            {
                this.Set(ref _autoPrintLaptimes, value);
            }
        }

        public bool PublishResultsToWeb
        {
            get
            {
                return _publishResultsToWeb;
            }
            set
            {
                this.Set(ref _publishResultsToWeb, value);
            }
        }

        public bool ShowPublishResultsToWeb => RunIndividualSessions;

        public bool MustShowUi => true;

        /// <summary>
        /// Enables the forward step only when track, class and kart assignment are all selected and
        /// the current mode's inputs are filled. Single-session mode needs a DefaultRunDuration
        /// with a value and HideCompeitorAfter above 0. Individual mode needs a SessionDuration
        /// with a value and DelayBetweenSessions above 0. For example, with RunIndividualSessions
        /// true and DelayBetweenSessions 0, the result is false.
        /// </summary>
        public bool CanGoForward
        {
            get
            {
                var startTime = StartTime;
                return SelectedTrack != null && SelectedClasse != null && SelectedKartAssignment != null && startTime >= StartTime &&
                       ((RunSingleSession && DefaultRunDuration != null && DefaultRunDuration.HasValue && HideCompeitorAfter > 0)
                       || (RunIndividualSessions && SessionDuration != null && SessionDuration.HasValue && DelayBetweenSessions > 0));
            }
        }

        public bool IsFirstPage => true;

        public bool IsLastPage => true;

        /// <summary>
        /// send the captured data to the timing server
        /// </summary>
        /// <returns>Tuple (success, new eventId, error)</returns>
        public async Task<Tuple<bool, int, string>> CreateSessions()
        {
            // Only the time of day is edited, so the run is placed on the current date. A
            // StartTime of 18:30 becomes today at 18:30.
            var startTime = DateTime.Today.Add(StartTime);
            // Each mode keeps its own duration field, and only the one for the active mode is
            // sent. CanGoForward ensures that this value is not null before the step is offered.
            var duration = RunSingleSession ? DefaultRunDuration : SessionDuration;
            // Delay and hide times are held as whole seconds, so 90 is sent as 1 minute 30
            // seconds. AutoPrintResult and PublishResultsToWeb are sent as true only in
            // individual-session mode, whatever their stored values.
            var response = await _timingServiceClient.CreateArriveAndDrive(SelectedTrack.TrackId, SelectedClasse.RaceClassId, SelectedKartAssignment.Item, startTime, 
                RunIndividualSessions, duration.EditValue, TimeSpan.FromSeconds(DelayBetweenSessions),TimeSpan.FromSeconds(HideCompeitorAfter), RunIndividualSessions && AutoPrintResult, AutoPrintLaptimes, _externalEventBookingId, RunIndividualSessions && PublishResultsToWeb);
            return Tuple.Create(response.Success, response.NewEventId, response.Error);
        }

        /// <summary>
        /// The template is both first and last page, so stepping has no state to change and returns
        /// an already completed task.
        /// </summary>
        public Task MoveToNextStep()
        {
            return Task.FromResult(true);
        }

        public Task MoveBack()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// The booking id, promoter, date, template name and template text are not used to fetch
        /// settings. Only templateId selects the stored ArriveAndDrive settings.
        /// </summary>
        public async Task Initialize(string externalEventBookingId, int? promoterId, DateTime externalEventDate, int templateId, string templateName, string template)
        {
            // Clears any earlier message so that a successful reload does not keep showing a
            // previous failure.
            ErrorMessage = null;
            _externalEventBookingId = externalEventBookingId;
            var settingsResponse = await _timingServiceClient.Import.GetArriveAndDriveSettings(templateId);
            if (settingsResponse.Success)
            {
                ArriveAndDriveSettings settings = settingsResponse.Settings;
                // The lists are cleared before refilling, so calling Initialize again replaces
                // entries instead of appending duplicates.
                Tracks.Clear();
                Tracks.AddRange(settings.Tracks.Select(t => new TrackViewModel { TrackId = t.TrackId, TrackName = t.Name }));
                // Falls back to the first track when the stored id is not in the list. The result
                // is null only when the list is empty.
                SelectedTrack = Tracks.FirstOrDefault(t => t.TrackId == settings.SelectedTrackId) ??
                                Tracks.FirstOrDefault();
                Classes.Clear();
                Classes.AddRange(settings.Classes);
                SelectedClasse = Classes.FirstOrDefault(c => c.RaceClassId == settings.SelectedRaceClassId) ??
                Classes.FirstOrDefault();
                KartAssignments.Clear();
                KartAssignments.AddRange(settings.KartAssignmentTypes.Select(t => new EnumItemViewModel<KartAssignmentType>(t)));
                // This has no first-item fallback, so an unmatched stored type leaves the
                // selection null, and CanGoForward then stays false until the user picks one.
                SelectedKartAssignment = KartAssignments.FirstOrDefault(x => x.Item == settings.SelectedKartAssignmentType);
                // Only the time-of-day part of the stored start time is kept. The date is supplied
                // later from today in CreateSessions.
                StartTime = settings.StartTime.TimeOfDay;
                // The two mode flags are always set as opposites, and each setter raises the
                // dependent Show* notifications.
                RunIndividualSessions = settings.RunIndividualSessions;
                RunSingleSession = !settings.RunIndividualSessions;
                // Both duration fields are parsed from the same RunDuration setting. Each falls
                // back to 10 minutes when parsing fails.
                SessionDuration = SessionDuration.TryParse(settings.RunDuration, out var d) ? d : SessionDuration.WithTime(10.Minutes());
                DelayBetweenSessions = settings.DelayBetweenSessions;
                DefaultRunDuration = SessionDuration.TryParse(settings.RunDuration, out var d2) ? d2 : SessionDuration.WithTime(10.Minutes());
                HideCompeitorAfter = settings.HideCompeitorAfter;
                AutoPrintResult = settings.AutoPrintResult;
                AutoPrintLaptimes = settings.AutoPrintLaptimes;
                PublishResultsToWeb = settings.PublishResultsToWeb;
            }
            else
            {
                // On failure the lists and values keep whatever they held before, and only the
                // service's error text is exposed.
                ErrorMessage = settingsResponse.Error;
            }

            // The panels are shown on both paths, so the page stays usable even when the settings
            // could not be loaded.
            ShowTracksPanel = true;
            ShowClassesPanel = true;
        }

        /// <summary>
        /// Validation message for one bound property, or null when that property is fine. A rule
        /// applies only in its own mode. For example, "DelayBetweenSessions" with
        /// RunIndividualSessions set and a value of 0 yields "Please enter delay", but yields null
        /// in single-session mode. A null duration object produces no message here, though
        /// CanGoForward still blocks it.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                return columnName switch
                {
                    "SessionDuration" when RunIndividualSessions && SessionDuration != null && !SessionDuration.HasValue => "Please enter a duration",
                    "DelayBetweenSessions" when RunIndividualSessions && DelayBetweenSessions < 1 => "Please enter delay",
                    "DefaultRunDuration" when RunSingleSession && DefaultRunDuration != null && !DefaultRunDuration.HasValue => "Please enter a duration",
                    "HideCompeitorAfter" when RunSingleSession && HideCompeitorAfter < 1 => "Please enter time delay before hiding competitors",
                    _ => null
                };
            }
        }

        /// <summary>
        /// Only the per-property indexer carries messages, and nothing in this class assigns Error.
        /// </summary>
        public string Error { get; private set; }
    }

    public class TrackViewModel
    {
        public int TrackId { get; set; }
        public string TrackName { get; set; }
    }
}
