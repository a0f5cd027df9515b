/*
 * Backs a single-page form for an endurance event. Initialize sets a default start time and fills
 * the track and kart type lists from the timing service, picking the first of each. The bound
 * properties then collect the user's choices. CanGoForward allows going on only once name, start
 * date, track and kart type are set. CreateSessions relies on that when it packs the practice,
 * qualifying and race settings into one create call and returns the outcome as a tuple. Because
 * the page is both the first and the last, the step methods have nothing to do.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;

namespace ObriNo.UI.Modules.Events.Templates
{
    /// <summary>
    /// One page that creates an endurance event: the event, an optional practice, an optional
    /// separate qualifying and the race, each with its duration and the sheets to print.
    /// </summary>
    public class EnduranceTemplateViewModel : NotifyObject, ITemplateViewModel
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private string _externalEventBookingId;
        private string _eventName;
        private DateTime? _eventStartDate;
        private TrackInfo _selectedTrack;
        private EnumItemViewModel<KartAssignmentType> _selectedKartAssignment;
        private RaceClassInfo _selectedKartType;
        private bool _useSameKartForWholeEvent;
        private int _numberOfKarts;
        /// <summary>
        /// Groups start at one. The kart, competitor and sheet counts start at zero.
        /// </summary>
        private int _numberOfGroups = 1;
        private int _numberOfCompetitors;
        private bool _practice;
        /// <summary>
        /// Default durations are 10 minutes for practice and qualifying and 60 minutes for the
        /// race.
        /// </summary>
        private SessionDuration _practiceDuration = SessionDuration.WithTime(10.Minutes());
        private int _numPracticeResults;
        private int _numPracticeCompetitorResults;
        private bool _separateQualifying;
        private SessionDuration _qualifyingDuration = SessionDuration.WithTime(10.Minutes());
        private int _numQualResults;
        private int _numQualCompetitorResults;
        private SessionDuration _raceDuration = SessionDuration.WithTime(60.Minutes());
        private int _numGridSheets;
        private int _numRaceResults;
        private int _numRaceCompetitorResults;
        private string _error;

        public EnduranceTemplateViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;
            Tracks = new BindableCollection<TrackInfo>();
            KartTypes = new BindableCollection<RaceClassInfo>();
            // Builds one entry per value of the enum, in the order Enum.GetValues returns them,
            // which is by value.
            KartAssignments = new BindableCollection<EnumItemViewModel<KartAssignmentType>>(
                Enum.GetValues(typeof(KartAssignmentType)).Cast<KartAssignmentType>().Select(x => new EnumItemViewModel<KartAssignmentType>(x)));
        }

        public string Name => "Endurance";

        public IObservableCollection<TrackInfo> Tracks { get; }

        public IObservableCollection<RaceClassInfo> KartTypes { get; }

        public IObservableCollection<EnumItemViewModel<KartAssignmentType>> KartAssignments { get; }

        public string EventName
        {
            get => _eventName;
            set
            {
                Set(ref _eventName, value);
                // CanGoForward reads this value, so each change refreshes it. The start date,
                // track and kart type setters raise it for the same reason.
                NotifyOfPropertyChange(nameof(CanGoForward));
            }
        }

        public DateTime? EventStartDate
        {
            get => _eventStartDate;
            set
            {
                Set(ref _eventStartDate, value);
                NotifyOfPropertyChange(nameof(CanGoForward));
            }
        }

        public TrackInfo SelectedTrack
        {
            get => _selectedTrack;
            set
            {
                Set(ref _selectedTrack, value);
                NotifyOfPropertyChange(nameof(CanGoForward));
            }
        }

        public EnumItemViewModel<KartAssignmentType> SelectedKartAssignment
        {
            get => _selectedKartAssignment;
            // The assignment is not part of CanGoForward. CreateSessions falls back to
            // KartAssignmentType.None when nothing is chosen.
            set => Set(ref _selectedKartAssignment, value);
        }

        public RaceClassInfo SelectedKartType
        {
            get => _selectedKartType;
            set
            {
                Set(ref _selectedKartType, value);
                NotifyOfPropertyChange(nameof(CanGoForward));
            }
        }

        public bool UseSameKartForWholeEvent
        {
            get => _useSameKartForWholeEvent;
            set => Set(ref _useSameKartForWholeEvent, value);
        }

        public int NumberOfKarts
        {
            get => _numberOfKarts;
            set => Set(ref _numberOfKarts, value);
        }

        public int NumberOfGroups
        {
            get => _numberOfGroups;
            set => Set(ref _numberOfGroups, value);
        }

        public int NumberOfCompetitors
        {
            get => _numberOfCompetitors;
            set => Set(ref _numberOfCompetitors, value);
        }

        public bool Practice
        {
            get => _practice;
            set => Set(ref _practice, value);
        }

        public SessionDuration PracticeDuration
        {
            get => _practiceDuration;
            set => Set(ref _practiceDuration, value);
        }

        public int NumPracticeResults
        {
            get => _numPracticeResults;
            set => Set(ref _numPracticeResults, value);
        }

        public int NumPracticeCompetitorResults
        {
            get => _numPracticeCompetitorResults;
            set => Set(ref _numPracticeCompetitorResults, value);
        }

        public bool SeparateQualifying
        {
            get => _separateQualifying;
            set => Set(ref _separateQualifying, value);
        }

        public SessionDuration QualifyingDuration
        {
            get => _qualifyingDuration;
            set => Set(ref _qualifyingDuration, value);
        }

        public int NumQualResults
        {
            get => _numQualResults;
            set => Set(ref _numQualResults, value);
        }

        public int NumQualCompetitorResults
        {
            get => _numQualCompetitorResults;
            set => Set(ref _numQualCompetitorResults, value);
        }

        public SessionDuration RaceDuration
        {
            get => _raceDuration;
            set => Set(ref _raceDuration, value);
        }

        public int NumGridSheets
        {
            get => _numGridSheets;
            set => Set(ref _numGridSheets, value);
        }

        public int NumRaceResults
        {
            get => _numRaceResults;
            set => Set(ref _numRaceResults, value);
        }

        public int NumRaceCompetitorResults
        {
            get => _numRaceCompetitorResults;
            set => Set(ref _numRaceCompetitorResults, value);
        }

        public string Error
        {
            get => _error;
            // Only Initialize sets this, from a failed track or kart type load.
            private set => Set(ref _error, value);
        }

        public bool MustShowUi => true;

        public bool IsFirstPage => true;

        public bool IsLastPage => true;

        public bool CanGoForward => !string.IsNullOrWhiteSpace(EventName) && EventStartDate.HasValue && SelectedTrack != null && SelectedKartType != null;

        public async Task Initialize(string externalEventBookingId, int? promoterId, DateTime externalEventDate, int templateId, string templateName, string template)
        {
            // Cleared first so that an error from an earlier run does not linger.
            Error = null;
            _externalEventBookingId = externalEventBookingId;
            // Keeps the booking's day and sets the time to the next whole hour of the current
            // clock. At 15:40 the start becomes 16:00 on that day. From 23:00 on, the added 24
            // hours move it to midnight of the following day.
            EventStartDate = externalEventDate.Date.AddHours(DateTime.Now.Hour + 1);

            var tracks = await _timingServiceClient.GetTracks();
            // On failure the list keeps its old items and the error is shown. When both loads
            // fail, the kart type error is set later, so it is the one left in Error.
            if (tracks.Success)
            {
                Tracks.Clear();
                Tracks.AddRange(tracks.Tracks);
                // Selects the first track, or null when the list is empty, which keeps
                // CanGoForward false.
                SelectedTrack = Tracks.FirstOrDefault();
            }
            else
            {
                Error = tracks.Error;
            }

            var classes = await _timingServiceClient.GetRaceClasses();
            if (classes.Success)
            {
                KartTypes.Clear();
                KartTypes.AddRange(classes.Classes);
                SelectedKartType = KartTypes.FirstOrDefault();
            }
            else
            {
                Error = classes.Error;
            }

            // The assignment list is built in the constructor, so choosing a default needs no
            // service call.
            SelectedKartAssignment = KartAssignments.FirstOrDefault();
        }

        /// <summary>
        /// Sends the event to the timing service; practice and qualifying are sent only when
        /// chosen.
        /// </summary>
        public async Task<Tuple<bool, int, string>> CreateSessions()
        {
            // A cleared duration field reaches the service as a null Duration through the ?.
            // access. The same applies to qualifying and the race.
            var practice = Practice
                ? new SessionSettingsInfo { Duration = PracticeDuration?.EditValue, ResultSheetsToprint = NumPracticeResults, CompetitorResultsToPrint = NumPracticeCompetitorResults }
                : null;
            var qualifying = SeparateQualifying
                ? new SessionSettingsInfo { Duration = QualifyingDuration?.EditValue, ResultSheetsToprint = NumQualResults, CompetitorResultsToPrint = NumQualCompetitorResults }
                : null;
            // The race is always sent, and it is the only session that carries grid sheets.
            var race = new SessionSettingsInfo
            {
                Duration = RaceDuration?.EditValue,
                GridSheetsToPrint = NumGridSheets,
                ResultSheetsToprint = NumRaceResults,
                CompetitorResultsToPrint = NumRaceCompetitorResults
            };

            // Track, kart type and start date are dereferenced directly, so this call depends on
            // CanGoForward having been true.
            var response = await _timingServiceClient.CreateEndurance(SelectedTrack.TrackId, SelectedKartType.RaceClassId, EventName,
                SelectedKartAssignment?.Item ?? KartAssignmentType.None, UseSameKartForWholeEvent, EventStartDate.Value, null,
                practice, qualifying, race, NumberOfGroups, NumberOfCompetitors, NumberOfKarts, _externalEventBookingId);

            // Item1 is the success flag, Item2 the new event's id and Item3 the service's error
            // text.
            return Tuple.Create(response.Success, response.NewEventId, response.Error);
        }

        /// <summary>
        /// With only one page, moving on or back has no work to do and completes at once.
        /// </summary>
        public Task MoveToNextStep()
        {
            return Task.FromResult(true);
        }

        public Task MoveBack()
        {
            return Task.FromResult(true);
        }
    }
}
