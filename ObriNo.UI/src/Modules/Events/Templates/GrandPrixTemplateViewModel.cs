/*
 * Backs a single-page form that turns an external event booking into a grand prix event with
 * optional practice, heats and up to three knockout stages. Initialize must run first: it asks
 * GrandPrixEventImportService for the booking's settings, fills the pick lists and properties from
 * them, and only then turns validation on. While the user edits, setters raise extra change
 * notifications for the computed Run and Show flags that depend on them. The validators in
 * _validations decide CanGoForward. CreateSessions packs the current values, plus booking data
 * kept from loading, into GrandPrixEventCoreSettings and hands them back to the service.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Client;
using ObriNoService.Client.Services.Import;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events.Templates
{
    /// <summary>
    /// A template with one step: IsFirstPage and IsLastPage are both true and MoveToNextStep and
    /// MoveBack finish at once, so the real work is Initialize followed by CreateSessions.
    /// </summary>
    public class GrandPrixTemplateViewModel : NotifyObject, ITemplateViewModel
    {
        /// <summary>
        /// Booking data returned by the import service on load; nothing here edits it, and it is
        /// passed back with its ImportId when the event is created.
        /// </summary>
        private ImportEventDetailsInfo _booking;

        /// <summary>
        /// Validators keyed by property name; each returns null when the value is acceptable and a
        /// message otherwise. Both the error indexer and CanGoForward read this map.
        /// </summary>
        private readonly IDictionary<string, Func<string>> _validations;

        /// <summary>
        /// Created per view model from the injected client; it supplies the initial settings and
        /// also creates the event.
        /// </summary>
        private readonly GrandPrixEventImportService _grandPrixEventImportService;

        private bool _useSameKartForWholeEvent;
        private KartAssignmentTypeViewModel _selectedKartAssignment;
        private TrackViewModel _selectedTrack;
        private int _numberOfDrivers;
        private TimeSpan _eventStartTime;
        private string _eventName;
        private int _maxPerPractice;
        private SessionDuration _practiceDuration;
        private ItemViewModel _selectedHeatPoints;
        private SelectionItem<GrandPrixGridCalculationType> _selectedFinalCalculationType;
        private int _numberOfQuarterFinals;
        private int _maxPerQuarterFinal;
        private SessionDuration _quarterFinalDuration;
        private int _numberOfSemiFinals;
        private int _maxPerSemiFinal;
        private SessionDuration _semiFinalDuration;
        private int _numberOfFinals;
        private int _maxPerFinal;
        private SessionDuration _finalDuration;
        private int _heatsPerDriver;
        private int _maxPerHeat;
        private SessionDuration _heatDuration;
        private SelectionItem<NumberDisplayMode> _selectedNumberDisplayOption;
        private string _externalEventBookingId;
        private RaceClassInfo _selectedClasse;
        private ChampionshipInfo _selectedChampionship;
        private bool _showClassSelection;
        private bool _showChampionshipSelection;
        private int _numHeatGrids;
        private int _numHeatCompetitorResults;
        private int _numHeatResults;
        private int _numFinalResults;
        private int _numFinalCompetitorResults;
        private int _numFinalGrids;
        private bool _showLoadingEvent;
        /// <summary>
        /// False until Initialize has applied every loaded value; while false the error indexer
        /// reports no errors, so fields are not flagged during loading or after a failed load.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// This flag and _useTxMap below have no bound property: they come from the loaded settings
        /// and go back to CreateEvent as loaded.
        /// </summary>
        private bool _publishResults;
        private bool _runPractice;
        private bool? _useTxMap;
        /// <summary>
        /// Full championship list from the loaded settings; SelectedClasse filters it by race class
        /// into Championships.
        /// </summary>
        private List<ChampionshipInfo> _championships;
        private ItemViewModel _selectedHeatChampPoints;
        private ItemViewModel _selectedQuarterFinalChampPoints;
        private ItemViewModel _selectedSemiFinalChampPoints;
        private ItemViewModel _selectedFinalChampPoints;
        private int? _roundNumber;

        public GrandPrixTemplateViewModel(ITimingServiceClient timingServiceClient)
        {
            // Validators are built first; their lambdas read the properties only when invoked, so
            // they always see the current values.
            _validations = BuildValidations();
            _grandPrixEventImportService = new GrandPrixEventImportService(timingServiceClient);

            Tracks = new BindableCollection<TrackViewModel>();
            Classes = new BindableCollection<RaceClassInfo>();
            Championships = new BindableCollection<ChampionshipInfo>();
            // Fixed choices; Initialize picks one by matching Id against the loaded kart
            // assignment type, with no fallback.
            KartAssignments = new BindableCollection<KartAssignmentTypeViewModel>(new[]
            {
                new KartAssignmentTypeViewModel
                {
                    Id = KartAssignmentType.Manual,
                    Name = "Manual"
                },
                new KartAssignmentTypeViewModel
                {
                    Id = KartAssignmentType.FirstLoopPassing,
                    Name = "First Loop Passing"
                }
            });

            NumberDisplayOptions = new BindableCollection<SelectionItem<NumberDisplayMode>>(new[]
            {
                new SelectionItem<NumberDisplayMode>
                {
                    // Id is only a list key; loading and saving match on the Item enum value.
                    Id = 1,
                    Name = "Competitor number",
                    Item = NumberDisplayMode.CompetitorNumber
                },
                new SelectionItem<NumberDisplayMode>
                {
                    Id = 2,
                    Name = "Kart number",
                    Item = NumberDisplayMode.KartNumber
                }
            });

            PracticeTypes = new BindableCollection<ItemViewModel>(new[]
            {
                new ItemViewModel
                {
                    Id = 1,
                    Name = "No Practice"
                },
                new ItemViewModel
                {
                    Id = 2,
                    Name = "Practice before any heats"
                }
            });

            // Starts empty; Initialize fills it with a "No points" entry of Id 0 followed by the
            // loaded point schemes, and this one list backs all five point selections.
            Points = new BindableCollection<ItemViewModel>();

            FinalCalculationType = new BindableCollection<SelectionItem<GrandPrixGridCalculationType>>(new[]
            {
                new SelectionItem<GrandPrixGridCalculationType>
                {
                    // Ids start at 0 here, but as with the number display options, loading and
                    // saving match on Item rather than Id.
                    Id = 0,
                    Name = "Previous round",
                    Item = GrandPrixGridCalculationType.PreviousRound
                },
                new SelectionItem<GrandPrixGridCalculationType>
                {
                    Id = 1,
                    Name = "Total points",
                    Item = GrandPrixGridCalculationType.TotalPoints
                }
            });
        }

        public string Name => "Grand prix";

        public IObservableCollection<TrackViewModel> Tracks { get; private set; }

        public IObservableCollection<KartAssignmentTypeViewModel> KartAssignments { get; private set; }

        public IObservableCollection<SelectionItem<NumberDisplayMode>> NumberDisplayOptions { get; private set; }

        public IObservableCollection<ItemViewModel> PracticeTypes { get; private set; }

        public IObservableCollection<RaceClassInfo> Classes { get; private set; }

        public IObservableCollection<ChampionshipInfo> Championships { get; private set; }

        public IObservableCollection<SelectionItem<GrandPrixGridCalculationType>> FinalCalculationType { get; }

        public string EventName
        {
            get { return _eventName; }
            set
            {
                Set(ref _eventName, value, "EventName");
            }
        }

        /// <summary>
        /// Not editable on the form: it is copied from the loaded settings and passed back to
        /// CreateEvent as is.
        /// </summary>
        private DateTime EventDate { get; set; }

        public TimeSpan EventStartTime
        {
            get { return _eventStartTime; }
            set
            {
                Set(ref _eventStartTime, value);
            }
        }

        public int NumberOfDrivers
        {
            get { return _numberOfDrivers; }
            set
            {
                Set(ref _numberOfDrivers, value, "NumberOfDrivers");
            }
        }

        protected Func<int, int> MaxPerFinalCalc { get; set; }

        public TrackViewModel SelectedTrack
        {
            get { return _selectedTrack; }
            set
            {
                Set(ref _selectedTrack, value, "SelectedTrack");
            }
        }

        public RaceClassInfo SelectedClasse
        {
            get { return _selectedClasse; }
            set
            {
                Set(ref _selectedClasse, value);

                // Rebuilds the championship choices for the new class: a "<None>" entry with id -1
                // always comes first, followed by the loaded championships whose race class id
                // matches. For example, with class 3 and two championships of class 3 the list
                // holds three entries and the selector is shown; with a null class only "<None>"
                // remains and the selector is hidden.
                Championships.Clear();
                Championships.AddRange(new[]
                {
                    new ChampionshipInfo
                    {
                        ChampionshipId = -1,
                        ChampionshipName = "<None>"
                    }
                }.Concat(_championships.Where(c => value != null && c.RaceClass.RaceClassId == value.RaceClassId)));
                // Every class change resets the championship to "<None>", which also hides each
                // championship points section.
                SelectedChampionship = Championships.First();
                // More than one entry means at least one real championship exists for the class.
                ShowChampionshipSelection = Championships.Count > 1;
            }
        }

        public ChampionshipInfo SelectedChampionship
        {
            get { return _selectedChampionship; }
            set
            {
                Set(ref _selectedChampionship, value);
                // The four Show*ChampSettings flags are computed from the selected championship,
                // so they are announced here for the view to show or hide those sections.
                NotifyOfPropertyChange(nameof(ShowHeatChampSettings));
                NotifyOfPropertyChange(nameof(ShowQuarterFinalChampSettings));
                NotifyOfPropertyChange(nameof(ShowSemiFinalChampSettings));
                NotifyOfPropertyChange(nameof(ShowFinalChampSettings));
            }
        }

        public int? RoundNumber
        {
            get { return _roundNumber; }
            set { Set(ref _roundNumber, value); }
        }

        /// <summary>
        /// Both mirror ShowClassSelection; since computed properties raise no notifications
        /// themselves, its setter raises theirs.
        /// </summary>
        public bool ShowKartTypeLabel => ShowClassSelection;
        public bool ShowClasses => ShowClassSelection;

        public bool ShowClassSelection
        {
            get { return _showClassSelection; }
            set
            {
                Set(ref _showClassSelection, value);
                NotifyOfPropertyChange(nameof(ShowClasses));
                NotifyOfPropertyChange(nameof(ShowKartTypeLabel));
            }
        }

        public bool ShowChampionshipSelection
        {
            get { return _showChampionshipSelection; }
            set { Set(ref _showChampionshipSelection, value); }
        }

        public KartAssignmentTypeViewModel SelectedKartAssignment
        {
            get { return _selectedKartAssignment; }
            set { Set(ref _selectedKartAssignment, value); }
        }

        public bool UseSameKartForWholeEvent
        {
            get { return _useSameKartForWholeEvent; }
            set { Set(ref _useSameKartForWholeEvent, value); }
        }

        public SelectionItem<NumberDisplayMode> SelectedNumberDisplayOption
        {
            get { return _selectedNumberDisplayOption; }
            set { Set(ref _selectedNumberDisplayOption, value); }
        }

        public bool RunPractice
        {
            get { return _runPractice; }
            set
            {
                Set(ref _runPractice, value);
                // The practice grid size and duration are only validated while practice runs, so
                // announcing them refreshes their bindings and error state when practice is turned
                // on or off.
                NotifyOfPropertyChange(nameof(MaxPerPractice));
                NotifyOfPropertyChange(nameof(PracticeDuration));
            }
        }

        public int MaxPerPractice
        {
            get { return _maxPerPractice; }
            set { Set(ref _maxPerPractice, value); }
        }

        public SessionDuration PracticeDuration
        {
            get { return _practiceDuration; }
            set { Set(ref _practiceDuration, value); }
        }

        public int HeatsPerDriver
        {
            get { return _heatsPerDriver; }
            set { Set(ref _heatsPerDriver, value); }
        }

        public int MaxPerHeat
        {
            get { return _maxPerHeat; }
            set { Set(ref _maxPerHeat, value); }
        }

        public SessionDuration HeatDuration
        {
            get { return _heatDuration; }
            set { Set(ref _heatDuration, value); }
        }

        public int NumHeatResults
        {
            get { return _numHeatResults; }
            set
            {
                Set(ref _numHeatResults, value);
            }
        }

        public int NumHeatCompetitorResults
        {
            get { return _numHeatCompetitorResults; }
            set
            {
                Set(ref _numHeatCompetitorResults, value);
            }
        }

        public int NumHeatGrids
        {
            get { return _numHeatGrids; }
            set
            {
                Set(ref _numHeatGrids, value);
            }
        }

        public IObservableCollection<ItemViewModel> Points { get; private set; }

        public ItemViewModel SelectedHeatPoints
        {
            get { return _selectedHeatPoints; }
            set { Set(ref _selectedHeatPoints, value); }
        }

        /// <summary>
        /// Lifted comparison: a null championship or the "&lt;None&gt;" entry with id -1 gives
        /// false. The stage flags below also need at least one session of that stage.
        /// </summary>
        public bool ShowHeatChampSettings => SelectedChampionship?.ChampionshipId > 0;

        public ItemViewModel SelectedHeatChampPoints
        {
            get { return _selectedHeatChampPoints; }
            set { Set(ref _selectedHeatChampPoints, value); }
        }

        public bool ShowQuarterFinalChampSettings => SelectedChampionship?.ChampionshipId > 0 && NumberOfQuarterFinals > 0;

        public ItemViewModel SelectedQuarterFinalChampPoints
        {
            get { return _selectedQuarterFinalChampPoints; }
            set { Set(ref _selectedQuarterFinalChampPoints, value); }
        }

        public bool ShowSemiFinalChampSettings => SelectedChampionship?.ChampionshipId > 0 && NumberOfSemiFinals > 0;

        public ItemViewModel SelectedSemiFinalChampPoints
        {
            get { return _selectedSemiFinalChampPoints; }
            set { Set(ref _selectedSemiFinalChampPoints, value); }
        }

        public bool ShowFinalChampSettings => SelectedChampionship?.ChampionshipId > 0 && NumberOfFinals > 0;

        public ItemViewModel SelectedFinalChampPoints
        {
            get { return _selectedFinalChampPoints; }
            set { Set(ref _selectedFinalChampPoints, value); }
        }

        public SelectionItem<GrandPrixGridCalculationType> SelectedFinalCalculationType
        {
            get { return _selectedFinalCalculationType; }
            set { Set(ref _selectedFinalCalculationType, value); }
        }

        /// <summary>
        /// Derived from the session count, so the count's setter raises its notification;
        /// semi-finals and finals follow the same pattern.
        /// </summary>
        public bool RunQuarterFinals => NumberOfQuarterFinals > 0;

        public int NumberOfQuarterFinals
        {
            get { return _numberOfQuarterFinals; }
            set
            {
                Set(ref _numberOfQuarterFinals, value);
                // Besides the Run flag, the max size and duration validators and the championship
                // points visibility all depend on the count. For example, going from 0 to 2
                // quarter finals makes an empty duration an error and shows the quarter final
                // points selector when a championship is chosen.
                NotifyOfPropertyChange(nameof(RunQuarterFinals));
                NotifyOfPropertyChange(nameof(MaxPerQuarterFinal));
                NotifyOfPropertyChange(nameof(QuarterFinalDuration));
                NotifyOfPropertyChange(nameof(ShowQuarterFinalChampSettings));
            }
        }

        public int MaxPerQuarterFinal
        {
            get { return _maxPerQuarterFinal; }
            set { Set(ref _maxPerQuarterFinal, value); }
        }

        public SessionDuration QuarterFinalDuration
        {
            get { return _quarterFinalDuration; }
            set { Set(ref _quarterFinalDuration, value); }
        }

        public bool RunSemiFinals => NumberOfSemiFinals > 0;

        public int NumberOfSemiFinals
        {
            get { return _numberOfSemiFinals; }
            set
            {
                Set(ref _numberOfSemiFinals, value);
                // Same set of dependent notifications as for quarter finals.
                NotifyOfPropertyChange(nameof(RunSemiFinals));
                NotifyOfPropertyChange(nameof(MaxPerSemiFinal));
                NotifyOfPropertyChange(nameof(SemiFinalDuration));
                NotifyOfPropertyChange(nameof(ShowSemiFinalChampSettings));
            }
        }

        public int MaxPerSemiFinal
        {
            get { return _maxPerSemiFinal; }
            set { Set(ref _maxPerSemiFinal, value); }
        }

        public SessionDuration SemiFinalDuration
        {
            get { return _semiFinalDuration; }
            set { Set(ref _semiFinalDuration, value); }
        }

        public bool RunFinals => NumberOfFinals > 0;

        public int NumberOfFinals
        {
            get { return _numberOfFinals; }
            set
            {
                Set(ref _numberOfFinals, value);
                // Same set of dependent notifications as for quarter finals.
                NotifyOfPropertyChange(nameof(RunFinals));
                NotifyOfPropertyChange(nameof(MaxPerFinal));
                NotifyOfPropertyChange(nameof(FinalDuration));
                NotifyOfPropertyChange(nameof(ShowFinalChampSettings));
            }
        }

        public int MaxPerFinal
        {
            get { return _maxPerFinal; }
            set { Set(ref _maxPerFinal, value); }
        }

        public SessionDuration FinalDuration
        {
            get { return _finalDuration; }
            set { Set(ref _finalDuration, value); }
        }

        public int NumFinalResults
        {
            get { return _numFinalResults; }
            set { Set(ref _numFinalResults, value); }
        }

        public int NumFinalCompetitorResults
        {
            get { return _numFinalCompetitorResults; }
            set { Set(ref _numFinalCompetitorResults, value); }
        }

        public int NumFinalGrids
        {
            get { return _numFinalGrids; }
            set { Set(ref _numFinalGrids, value); }
        }

        public bool ShowLoadingEvent
        {
            get { return _showLoadingEvent; }
            set { Set(ref _showLoadingEvent, value); }
        }

        /// <summary>
        /// Loads the booking's settings and copies them into the form. A failure ends up in Error
        /// and leaves the form uninitialised; ShowLoadingEvent stays on for the whole call either
        /// way.
        /// </summary>
        public async Task Initialize(string externalEventBookingId, int? promoterId, DateTime externalEventDate, int templateId, string templateName, string template)
        {
            // Cleared at the start so validation stays quiet until the new values are all in
            // place.
            _initialized = false;
            _externalEventBookingId = externalEventBookingId;

            ShowLoadingEvent = true;

            try
            {
                var settings = await _grandPrixEventImportService.Initialize(externalEventBookingId, promoterId, externalEventDate, template);
                // Has to be stored before SelectedClasse is set below, because that setter filters
                // this list.
                _championships = settings.Championships;

                Tracks.AddRange(settings.Tracks.Select(t => new TrackViewModel
                {
                    TrackId = t.TrackId,
                    TrackName = t.Name
                }));
                // Prefers the track chosen by the service and falls back to the first one; with no
                // tracks it stays null, which the track validator reports.
                SelectedTrack = Tracks.FirstOrDefault(t => t.TrackId == settings.SelectedTrackId) ?? Tracks.FirstOrDefault();

                Classes.AddRange(settings.Classes);
                // Same fallback for the class; setting it also rebuilds Championships and selects
                // "<None>".
                SelectedClasse = Classes.FirstOrDefault(c => c.RaceClassId == settings.SelectedClassId) ?? Classes.FirstOrDefault();
                ShowClassSelection = settings.ShowClassSelection;

                // "No points" with Id 0 is placed first. The heat points validator requires Id 1
                // or more, so leaving heats on this entry blocks CanGoForward, while the
                // championship point selections may stay on it.
                Points.AddRange(new[]
                {
                    new ItemViewModel
                    {
                        Id = 0,
                        Name = "No points"
                    }
                }.Concat(settings.HeatPoints.Select(p => new ItemViewModel
                {
                    Id = p.PointSchemeId,
                    Name = p.PointSchemeName
                })));
                SelectedHeatPoints = Points.FirstOrDefault(p => p.Id == settings?.SelectedHeatPointsId) ?? Points.FirstOrDefault();

                // Each championship point selection starts on the first entry, "No points", rather
                // than on a loaded value.
                SelectedHeatChampPoints = Points.FirstOrDefault();
                SelectedQuarterFinalChampPoints = Points.FirstOrDefault();
                SelectedSemiFinalChampPoints = Points.FirstOrDefault();
                SelectedFinalChampPoints = Points.FirstOrDefault();

                // Matched by enum value, with the first option, Previous round, as fallback.
                SelectedFinalCalculationType = FinalCalculationType.FirstOrDefault(t => t.Item == settings?.FinalGridCalculationType)
                                            ?? FinalCalculationType.First();

                EventName = settings.EventName;
                EventDate = settings.EventDate;
                EventStartTime = settings.EventStartTime;
                NumberOfDrivers = settings.NumberOfDrivers;
                // No fallback here: an unmatched value leaves null, which the kart assignment
                // validator reports.
                SelectedKartAssignment = KartAssignments.FirstOrDefault(x => x.Id == settings.SelectedKartAssignment);
                SelectedNumberDisplayOption = NumberDisplayOptions.FirstOrDefault(x => x.Item == settings.SelectedNumberDisplayOption);
                UseSameKartForWholeEvent = settings.UseSameKartForWholeEvent;

                // Result and grid counts are copied as they come; none of them has a validator.
                NumHeatResults = settings.NumHeatResults;
                NumHeatCompetitorResults = settings.NumHeatCompetitorResults;
                NumHeatGrids = settings.NumHeatGrids;
                NumFinalResults = settings.NumFinalResults;
                NumFinalGrids = settings.NumFinalGrids;
                NumFinalCompetitorResults = settings.NumFinalCompetitorResults;

                // Practice counts as on when the loaded max practice grid size is positive; 0 or
                // less turns it off.
                RunPractice = settings.MaxPerPractice > 0;
                MaxPerPractice = settings.MaxPerPractice;
                PracticeDuration = settings.PracticeDuration;
                HeatsPerDriver = settings.HeatsPerDriver;
                MaxPerHeat = settings.MaxPerHeat;
                HeatDuration = settings.HeatDuration;
                NumHeatResults = settings.NumHeatResults;
                NumHeatCompetitorResults = settings.NumHeatCompetitorResults;
                NumHeatGrids = settings.NumHeatGrids;
                // Setting the stage counts also updates their Run flags and championship points
                // visibility through the setters.
                NumberOfQuarterFinals = settings.NumberOfQuarterFinals;
                MaxPerQuarterFinal = settings.MaxPerQuarterFinal;
                QuarterFinalDuration = settings.QuarterFinalDuration;
                NumberOfSemiFinals = settings.NumberOfSemiFinals;
                MaxPerSemiFinal = settings.MaxPerSemiFinal;
                SemiFinalDuration = settings.SemiFinalDuration;
                NumberOfFinals = settings.NumberOfFinals;
                MaxPerFinal = settings.MaxPerFinal;
                FinalDuration = settings.FinalDuration;
                NumFinalResults = settings.NumFinalResults;
                NumFinalCompetitorResults = settings.NumFinalCompetitorResults;
                NumFinalGrids = settings.NumFinalGrids;
                _useTxMap = settings.UseTxMap;
                _publishResults = settings.PublishResults;
                _booking = settings.Booking;

                // A message from the loaded settings is shown, but the form still counts as
                // initialised and usable.
                Error = settings.Error;

                // Set last so that validation starts only once every value is in place.
                _initialized = true;

                // An empty property name refreshes every binding, so the view re-reads all values
                // and their errors now that _initialized is true.
                NotifyOfPropertyChange(string.Empty);
            }
            catch (Exception ex)
            {
                // A failed load leaves _initialized false, so no field errors appear and only this
                // message is shown.
                Error = ex.Message;
            }
            finally
            {
                ShowLoadingEvent = false;
            }
        }

        public bool MustShowUi => true;
        /// <summary>
        /// Unlike the indexer, this ignores _initialized and runs every validator; it is true only
        /// when each returns null.
        /// </summary>
        public bool CanGoForward => _validations.All(x => x.Value.Invoke() == null);
        public bool IsFirstPage => true;
        public bool IsLastPage => true;

        /// <summary>
        /// Sends the form's values to the service and returns the service's three values as they
        /// are; any exception becomes false, 0 and the exception message instead of propagating.
        /// </summary>
        public async Task<Tuple<bool, int, string>> CreateSessions()
        {
            try
            {
                // Practice values are sent only while RunPractice is on, otherwise a null duration
                // and a max of 0. A missing round number goes out as 0, a missing championship as
                // -1, and an unset championship points selection as 0.
                var result = await _grandPrixEventImportService.CreateEvent(new GrandPrixEventCoreSettings
                {
                    Booking = _booking,
                    ExternalEventBookingId = _externalEventBookingId,
                    EventImportId = _booking?.ImportId ?? null,
                    EventName = EventName,
                    EventDate = EventDate,
                    EventStartTime = EventStartTime,
                    NumberOfDrivers = NumberOfDrivers,
                    SelectedTrackId = SelectedTrack.TrackId,
                    SelectedClassId = SelectedClasse.RaceClassId,
                    SelectedChampionshipId = SelectedChampionship?.ChampionshipId ?? -1,
                    ChampionshipRoundNumber = (short)(RoundNumber ?? 0),
                    SelectedNumberDisplayOption = SelectedNumberDisplayOption.Item,
                    UseTxMap = _useTxMap,
                    SelectedHeatPointsId = SelectedHeatPoints.Id,
                    SelectedKartAssignment = SelectedKartAssignment.Id,
                    PracticeDuration = RunPractice ? PracticeDuration : null,
                    MaxPerPractice = RunPractice ? MaxPerPractice : 0,
                    NumHeatResults = NumHeatResults,
                    NumHeatCompetitorResults = NumHeatCompetitorResults,
                    NumHeatGrids = NumHeatGrids,
                    NumFinalResults = NumFinalResults,
                    NumFinalGrids = NumFinalGrids,
                    NumFinalCompetitorResults = NumFinalCompetitorResults,
                    PublishResults = _publishResults,
                    UseSameKartForWholeEvent = UseSameKartForWholeEvent,
                    HeatsPerDriver = HeatsPerDriver,
                    MaxPerHeat = MaxPerHeat,
                    HeatDuration = HeatDuration,
                    HeatChampPointsId = SelectedHeatChampPoints?.Id ?? 0,
                    NumberOfQuarterFinals = NumberOfQuarterFinals,
                    MaxPerQuarterFinal = MaxPerQuarterFinal,
                    QuarterFinalDuration = QuarterFinalDuration,
                    QuarterFinalChampPointsId = SelectedQuarterFinalChampPoints?.Id ?? 0,
                    NumberOfSemiFinals = NumberOfSemiFinals,
                    MaxPerSemiFinal = MaxPerSemiFinal,
                    SemiFinalDuration = SemiFinalDuration,
                    SemiFinalChampPointsId = SelectedSemiFinalChampPoints?.Id ?? 0,
                    NumberOfFinals = NumberOfFinals,
                    MaxPerFinal = MaxPerFinal,
                    FinalDuration = FinalDuration,
                    FinalGridCalculationType = SelectedFinalCalculationType.Item,
                    FinalChampPointsId = SelectedFinalChampPoints?.Id ?? 0
                });

                return Tuple.Create(result.Item1, result.Item2, result.Item3);
            }
            catch (Exception ex)
            {
                return Tuple.Create(false, 0, ex.Message);
            }
        }

        /// <summary>
        /// A single page has nothing to do between steps, so this completes at once.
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
        /// Per-property error lookup where null means no error. Before Initialize finishes, or for
        /// a property with no validator, it returns null.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                if (_initialized == false)
                {
                    return null;
                }

                Func<string> v;
                if (_validations.TryGetValue(columnName, out v) == false)
                {
                    return null;
                }

                return v();
            }
        }

        /// <summary>
        /// Holds the load error, taken from the settings or from an exception; CreateSessions
        /// failures are returned to the caller, not stored here.
        /// </summary>
        public string Error { get; private set; }

        /// <summary>
        /// Keys use nameof so they match the property names the indexer is asked for.
        /// </summary>
        private IDictionary<string, Func<string>> BuildValidations()
        {
            return new Dictionary<string, Func<string>>
            {
                {
                    nameof(EventName), () =>
                    {
                        if (string.IsNullOrWhiteSpace(EventName) == false)
                        {
                            return null;
                        }

                        return "Please enter event name";
                    }
                },
                {
                    nameof(NumberOfDrivers), () =>
                    {
                        // At least one driver is required; 0 or a negative count fails.
                        if (NumberOfDrivers >= 1)
                        {
                            return null;
                        }

                        return "Please enter nubmer of drivers";
                    }
                },
                {
                    nameof(HeatsPerDriver), () =>
                    {
                        if (HeatsPerDriver >= 1)
                        {
                            return null;
                        }

                        return "Please enter nubmer of heats per driver";
                    }
                },
                {
                    nameof(SelectedTrack), () =>
                    {
                        if (SelectedTrack != null)
                        {
                            return null;
                        }

                        return "Please select a track";
                    }
                },
                {
                    nameof(SelectedKartAssignment), () =>
                    {
                        if (SelectedKartAssignment != null)
                        {
                            return null;
                        }

                        return "Please select kart assignment type";
                    }
                },
                {
                    nameof(PracticeDuration), () =>
                    {
                        // Practice fields are required only while practice runs; otherwise any
                        // value passes.
                        if (RunPractice == false)
                        {
                            return null;
                        }

                        // Needs both a non-null SessionDuration and a value inside it.
                        if (PracticeDuration != null && PracticeDuration.HasValue)
                        {
                            return null;
                        }

                        return "Please enter practice duration";
                    }
                },
                {
                    nameof(MaxPerPractice), () =>
                    {
                        if (RunPractice == false)
                        {
                            return null;
                        }

                        if (MaxPerPractice >= 1)
                        {
                            return null;
                        }

                        return "Please enter max practice grid size";
                    }
                },
                {
                    nameof(SelectedHeatPoints), () =>
                    {
                        // Id 0 is the "No points" entry, so heats need a real point scheme.
                        if (SelectedHeatPoints != null && SelectedHeatPoints.Id >= 1)
                        {
                            return null;
                        }

                        return "Please select points";
                    }
                },
                {
                    nameof(HeatDuration), () =>
                    {
                        if (HeatDuration != null && HeatDuration.HasValue)
                        {
                            return null;
                        }

                        return "Please enter heat duration";
                    }
                },
                {
                    nameof(MaxPerHeat), () =>
                    {
                        // A heat grid needs room for at least one kart.
                        if (MaxPerHeat >= 1)
                        {
                            return null;
                        }

                        return "Please enter max heat grid size";
                    }
                },
                {
                    nameof(QuarterFinalDuration), () =>
                    {
                        // Each knockout stage is checked only when its count is above 0; with
                        // NumberOfQuarterFinals at 0, for example, a MaxPerQuarterFinal of 0 and
                        // an empty duration both pass.
                        if (RunQuarterFinals == false)
                        {
                            return null;
                        }

                        if (QuarterFinalDuration != null && QuarterFinalDuration.HasValue)
                        {
                            return null;
                        }

                        return "Please enter quarter final duration";
                    }
                },
                {
                    nameof(MaxPerQuarterFinal), () =>
                    {
                        if (RunQuarterFinals == false)
                        {
                            return null;
                        }

                        if (MaxPerQuarterFinal >= 1)
                        {
                            return null;
                        }

                        return "Please enter max per quarter final";
                    }
                },
                {
                    nameof(SemiFinalDuration), () =>
                    {
                        if (RunSemiFinals == false)
                        {
                            return null;
                        }

                        if (SemiFinalDuration != null && SemiFinalDuration.HasValue)
                        {
                            return null;
                        }

                        return "Please enter semi-final duration";
                    }
                },
                {
                    nameof(MaxPerSemiFinal), () =>
                    {
                        if (RunSemiFinals == false)
                        {
                            return null;
                        }

                        if (MaxPerSemiFinal >= 1)
                        {
                            return null;
                        }

                        return "Please enter max per semi-final";
                    }
                },
                {
                    nameof(FinalDuration), () =>
                    {
                        // Same rule as for quarter finals: checked only when at least one final is
                        // run.
                        if (RunFinals == false)
                        {
                            return null;
                        }

                        if (FinalDuration != null && FinalDuration.HasValue)
                        {
                            return null;
                        }

                        return "Please enter final duration";
                    }
                },
                {
                    nameof(MaxPerFinal), () =>
                    {
                        if (RunFinals == false)
                        {
                            return null;
                        }

                        if (MaxPerFinal >= 1)
                        {
                            return null;
                        }

                        return "Please enter max per final";
                    }
                }
           };
        }
    }
}
