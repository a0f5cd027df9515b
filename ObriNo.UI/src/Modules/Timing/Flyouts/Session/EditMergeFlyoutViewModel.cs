/*
 * Backs a left-side flyout that creates, copies or edits a merge of qualifying sessions and
 * qualifying merges, talking to the timing service through ITimingServiceClient. Show loads the
 * lookup lists first (tiebreaks, merge types, point schemes, groups), then either copies a stored
 * merge's values onto those lists or applies defaults, so lookups must be loaded before any stored
 * value is matched against them. The selected groups drive which cached sessions appear in
 * AvailableQualifyingSessions, and in multi-event mode the user can pull in other events' sessions
 * through a date-based event picker overlay. CanSaveChanges combines IsValid with IsDirty, and
 * SaveChanges sends one UpdateMergeParams to either UpdateMerge or AddMerge and closes the flyout
 * on success.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Controls;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Events.EventTypes;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using MahApps.Metro.Controls;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    /// <summary>
    /// IDataErrorInfo lets bindings show per-field messages from the indexer, while the Save
    /// button's state comes separately from IsValid and IsDirty.
    /// </summary>
    public class EditMergeFlyoutViewModel : FlyoutBaseViewModel, IEditMergeFlyoutViewModel, IDataErrorInfo
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly ILogger _logger;
        /// <summary>
        /// Session lists without merged sessions, keyed by event id. GetQualifyingSessionsForEvent
        /// fills it, Show clears it, and FilterQualifyingSessions reads nothing else, so an event
        /// with no entry here contributes no sessions.
        /// </summary>
        private readonly Dictionary<int, SessionListInfo[]> _qualifyingSessionsByEvent = new Dictionary<int, SessionListInfo[]>();
        /// <summary>
        /// Backing list of the AvailableQualifyingSessions view. Its items are rebuilt on every
        /// filter pass, and their Selected flags are what SaveChanges and IsDirty read.
        /// </summary>
        private IObservableCollection<SessionSelectionItem> _availableQualifyingSessions;
        private bool _showEventSelectionOverlay;
        private DateTime _selectedEventDate;
        private bool _showNoEventsMessage;
        private string _noEventsMessage;
        private DateTime _currentEventDate;
        private int _eventId;
        /// <summary>
        /// Set to -1 when copying, so SaveChanges adds a new merge instead of updating.
        /// FilterQualifyingSessions also leaves out the qualifying merge with this id, so a merge
        /// never lists itself as an input.
        /// </summary>
        private int _mergeId;
        private string _heatPointsHeading;
        /// <summary>
        /// Baseline that IsDirty compares against. It is the loaded merge when editing or copying,
        /// and a fresh MergeInfo after SetDefaults.
        /// </summary>
        private MergeInfo _merge;
        private bool _multiEvent;
        private string _mergeName;
        private bool _resultsByClass;
        private bool _resultsBySubClass;
        private MergeTiebreakInfo _selectedMerge2Tiebreak;
        private MergeTiebreakInfo _selectedMerge3Tiebreak;
        private EnumItemViewModel<MergeGrouping> _selectedMergeGroup;
        private SelectionItem<MergeOptions> _selectedMergeOption;
        private MergeTiebreakInfo _selectedMergeTiebreak;
        private MergeTypeInfo _selectedMergeType;
        private QualifyingGroupOption _selectedQualifingGroup;
        private EnumItemViewModel<MergeTiebreakApplication> _selectedTiebreak2Application;
        private EnumItemViewModel<MergeTiebreakApplication> _selectedTiebreak3Application;
        private EnumItemViewModel<MergeTiebreakApplication> _selectedTiebreakApplication;
        private int _sessionsToCount;
        private bool _showChampPointsOptions;
        private bool _showMergeOnPanel;
        private bool _showSplitChampPointsByClass;
        private bool _showSplitHeatPointsByClass;
        private bool _splitChampPointsByClass;
        private bool _splitHeatPointsByClass;
        private EnumItemViewModel<MergeBreakdownOption> _selectedBreakdownOption;
        private bool _publishAsLeaderboard;
        private short? _champRound;
        /// <summary>
        /// Ids of events whose sessions have been fetched. Show seeds it with the flyout's own
        /// event, and SelectEvent uses it to skip events already added.
        /// </summary>
        private HashSet<int> _eventIds;
        private string _champSessionTypeCode;
        private EnumItemViewModel<GridOption> _selectedDefaultBestLaptimeOption;
        private bool _placeNonStartersAtBack;

        /// <summary>
        /// Builds the fixed option lists once. Enum values equal to 0 are left out of the tiebreak
        /// application, breakdown and grid option lists, and MergeOptions starts with a placeholder
        /// whose Id is -1, which IsValid and the indexer treat as nothing chosen.
        /// </summary>
        public EditMergeFlyoutViewModel(ITimingServiceClient timingServiceClient, ITimingSettings timingSettings, ILogger logger) : base("EditMerge", "Edit merge", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            _logger = logger;
            MergeTypes = new BindableCollection<MergeTypeInfo>();
            MergeTiebreaks = new BindableCollection<MergeTiebreakInfo>();
            TiebreakApplications = new BindableCollection<EnumItemViewModel<MergeTiebreakApplication>>(Enum.GetValues(typeof(MergeTiebreakApplication)).Cast<MergeTiebreakApplication>().Where(x => x != 0).Select(x => new EnumItemViewModel<MergeTiebreakApplication>(x)));
            HeatPointSchemes = new BindableCollection<PointSchemeInfo>();
            SelectedHeatPointSchemes = new BindableCollection<PointSchemeInfo>();
            ChampPointSchemes = new BindableCollection<PointSchemeInfo>();
            SelectedChampPointSchemes = new BindableCollection<PointSchemeInfo>();
            // Each real option takes its enum's numeric value as Id, so only the placeholder has a
            // negative Id, while its Item stays at the enum default.
            MergeOptions = new BindableCollection<SelectionItem<MergeOptions>>(new[]{new SelectionItem<MergeOptions>(){ Id = -1, Name = "<Select option>"}}.Concat(Enum.GetValues(typeof(MergeOptions)).Cast<MergeOptions>().Select(x => new SelectionItem<MergeOptions>{Item = x, Id = (int)x, Name = x.Description()})));
            _availableQualifyingSessions = new BindableCollection<SessionSelectionItem>();
            // The default view wraps the backing collection, so sorting and grouping are applied
            // without a separate copy. Items sort by event date, then type, then scheduled start
            // time.
            AvailableQualifyingSessions = CollectionViewSource.GetDefaultView(_availableQualifyingSessions);
            AvailableQualifyingSessions.SortDescriptions.Add(new SortDescription{PropertyName = "EventDate"});
            AvailableQualifyingSessions.SortDescriptions.Add(new SortDescription{PropertyName = "Type"});
            AvailableQualifyingSessions.SortDescriptions.Add(new SortDescription{PropertyName = "ScheduledStartTime"});

            MergeGroups = new BindableCollection<EnumItemViewModel<MergeGrouping>>(Enum.GetValues(typeof(MergeGrouping)).Cast<MergeGrouping>().Select(x => new EnumItemViewModel<MergeGrouping>(x)));
            BreakdownOptions = new BindableCollection<EnumItemViewModel<MergeBreakdownOption>>(Enum.GetValues(typeof(MergeBreakdownOption)).Cast<MergeBreakdownOption>().Where(x => x != 0).Select(x => new EnumItemViewModel<MergeBreakdownOption>(x)));

            // Number is sent as NumberOfGroups, and 0 also makes HasQualifyingGroups false. There
            // is no entry for 1, so a stored count missing from this list leaves no group option
            // selected when Show matches it.
            QualifingGroups = new BindableCollection<QualifyingGroupOption>
            {
                new QualifyingGroupOption{ Number = 0, Name = "No groups"},
                new QualifyingGroupOption{ Number = 2, Name = "A,B"},
                new QualifyingGroupOption{ Number = 3, Name = "A,B,C"},
                new QualifyingGroupOption{ Number = 4, Name = "A,B,C,D"},
                new QualifyingGroupOption{ Number = 5, Name = "A,B,C,D,E"},
                new QualifyingGroupOption{ Number = 6, Name = "A,B,C,D,E,F"},
                new QualifyingGroupOption{ Number = 7, Name = "A,B,C,D,E,F,G"},
                new QualifyingGroupOption{ Number = 8, Name = "A,B,C,D,E,F,G,H"},
                new QualifyingGroupOption{ Number = 9, Name = "A,B,C,D,E,F,G,H,I"},
                new QualifyingGroupOption{ Number = 10, Name = "A,B,C,D,E,F,G,H,I,J"}
            };
            DefaultBestLaptimeOptions = new BindableCollection<EnumItemViewModel<GridOption>>(Enum.GetValues(typeof(GridOption)).Cast<GridOption>().Where(x => x != 0).Select(x => new EnumItemViewModel<GridOption>(x)));

            Mode = timingSettings.Mode;
            Groups = new BindableCollection<SelectionItem>();
            SelectedGroups = new BindableCollection<SelectionItem>();
            // Every change to the selected groups refilters the qualifying sessions and refreshes
            // the flags that depend on the selection.
            SelectedGroups.CollectionChanged += (sender, args) =>
            {
                NotifyOfPropertyChange(nameof(ShowSplitHeatPointsByClass));
                NotifyOfPropertyChange(nameof(ShowSplitChampPointsByClass));
                NotifyOfPropertyChange(nameof(CanSaveChanges));
                FilterQualifyingSessions();
                NotifyOfPropertyChange(nameof(CanAddEvent));
                NotifyOfPropertyChange(nameof(ShowSelectGroupsMessage));
                NotifyOfPropertyChange(nameof(SelectedGroups));
            };

            EventDates = new BindableCollection<HighlightedDate>();
            Events = new BindableCollection<EventViewModel>();
        }

        public string GroupsHeading { get; }
        public SystemMode Mode { get; }

        public IObservableCollection<SelectionItem> Groups { get; }
        public IObservableCollection<SelectionItem> SelectedGroups { get; }

        public bool ShowSelectGroupsMessage => SelectedGroups.Count == 0;

        public string MergeName
        {
            get => _mergeName;
            set
            {
                Set(ref _mergeName, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }

        /// <summary>
        /// Merge results group under a per-event heading only in multi-event mode. The old
        /// descriptions are cleared first so repeated toggles do not stack grouping levels. The
        /// mode also decides whether LoadGroups lists race classes or competitor groups, and
        /// whether filtering matches ClassIds or GroupIds.
        /// </summary>
        public bool MultiEvent
        {
            get => _multiEvent;
            set
            {
                if (Set(ref _multiEvent, value))
                {
                    AvailableQualifyingSessions.GroupDescriptions.Clear();
                    if (value)
                    {
                        AvailableQualifyingSessions.GroupDescriptions.Add(new PropertyGroupDescription{PropertyName = "FormattedEventName"});
                    }
                }
                NotifyOfPropertyChange(nameof(ShowAddEvent));
            }
        }

        public bool CanAddEvent => SelectedGroups.Any();
        public bool ShowAddEvent => MultiEvent;

        public bool ShowEventSelectionOverlay
        {
            get => _showEventSelectionOverlay;
            set => Set(ref _showEventSelectionOverlay, value);
        }

        public IObservableCollection<HighlightedDate> EventDates { get; }

        /// <summary>
        /// Opens the picker at the flyout event's date. The date setter only searches when the date
        /// actually changes, so FindEvents is awaited again here to cover an unchanged date.
        /// GetEventDates then highlights the days that have events.
        /// </summary>
        public async Task AddEvent()
        {
            ShowEventSelectionOverlay = true;
            SelectedEventDate = _currentEventDate;
            await FindEvents();
            await GetEventDates();
        }

        public void CancelEventSelection()
        {
            ShowEventSelectionOverlay = false;
        }

        /// <summary>
        /// Reruns the search for the chosen date and leaves the overlay open. The overlay closes
        /// through SelectEvent or CancelEventSelection.
        /// </summary>
        public async Task ConfirmEventSelection()
        {
            await FindEvents();
        }

        public DateTime SelectedEventDate
        {
            get => _selectedEventDate;
            set
            {
                // Set returns true only for a new value. A setter cannot await, so the search is
                // started and handed to NotAwaited with the logger and the property name.
                if (Set(ref _selectedEventDate, value))
                {
                    FindEvents().NotAwaited(_logger, nameof(SelectedEventDate));
                }
            }
        }

        public IObservableCollection<EventViewModel> Events { get; }

        public bool ShowNoEventsMessage
        {
            get => _showNoEventsMessage;
            set => Set(ref _showNoEventsMessage, value);
        }

        public string NoEventsMessage
        {
            get => _noEventsMessage;
            set => Set(ref _noEventsMessage, value);
        }

        public ICollectionView AvailableQualifyingSessions { get; }
        public IObservableCollection<SelectionItem<MergeOptions>> MergeOptions { get; }

        /// <summary>
        /// The MergeOptions notification makes the indexer revalidate under that name too, since
        /// the indexer treats both names the same.
        /// </summary>
        public SelectionItem<MergeOptions> SelectedMergeOption
        {
            get => _selectedMergeOption;
            set
            {
                Set(ref _selectedMergeOption, value);
                NotifyOfPropertyChange(nameof(MergeOptions));
                NotifyOfPropertyChange(nameof(CanSaveChanges));
                ResetTiebreakStates();
            }
        }

        public IObservableCollection<MergeTiebreakInfo> MergeTiebreaks { get; }

        public MergeTiebreakInfo SelectedMergeTiebreak
        {
            get => _selectedMergeTiebreak;
            set
            {
                Set(ref _selectedMergeTiebreak, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
                ResetTiebreakStates();
            }
        }

        /// <summary>
        /// The second tiebreak opens only once the first is a real tiebreak. The placeholder has id
        /// -1, so leaving the first at "&lt;select tiebreak&gt;" disables the second and third
        /// tiebreaks and their applications.
        /// </summary>
        public bool EnableMerge2Tiebreak => SelectedMergeTiebreak != null && SelectedMergeTiebreak.MergeTiebreakId > 0;

        public MergeTiebreakInfo SelectedMerge2Tiebreak
        {
            get => _selectedMerge2Tiebreak;
            set
            {
                Set(ref _selectedMerge2Tiebreak, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
                ResetTiebreakStates();
            }
        }

        /// <summary>
        /// Requires a real second tiebreak on top of the second-level condition, so the three
        /// levels unlock strictly in order.
        /// </summary>
        public bool EnableMerge3Tiebreak => EnableMerge2Tiebreak && SelectedMerge2Tiebreak != null && SelectedMerge2Tiebreak.MergeTiebreakId > 0;

        public MergeTiebreakInfo SelectedMerge3Tiebreak
        {
            get => _selectedMerge3Tiebreak;
            set
            {
                Set(ref _selectedMerge3Tiebreak, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
                ResetTiebreakStates();
            }
        }

        public IObservableCollection<EnumItemViewModel<MergeTiebreakApplication>> TiebreakApplications { get; }

        public EnumItemViewModel<MergeTiebreakApplication> SelectedTiebreakApplication
        {
            get => _selectedTiebreakApplication;
            set
            {
                Set(ref _selectedTiebreakApplication, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
                ResetTiebreakStates();
            }
        }

        /// <summary>
        /// The second application follows the second tiebreak: it is enabled once a real second
        /// tiebreak is picked.
        /// </summary>
        public bool EnableTiebreak2Application => EnableMerge2Tiebreak && SelectedMerge2Tiebreak != null && SelectedMerge2Tiebreak.MergeTiebreakId > 0;

        public EnumItemViewModel<MergeTiebreakApplication> SelectedTiebreak2Application
        {
            get => _selectedTiebreak2Application;
            set
            {
                Set(ref _selectedTiebreak2Application, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
                ResetTiebreakStates();
            }
        }

        /// <summary>
        /// The third application unlocks only with a real third tiebreak, and that in turn needs
        /// real first and second tiebreaks.
        /// </summary>
        public bool EnableTiebreak3Application => EnableMerge3Tiebreak && SelectedMerge3Tiebreak != null && SelectedMerge3Tiebreak.MergeTiebreakId > 0;

        public EnumItemViewModel<MergeTiebreakApplication> SelectedTiebreak3Application
        {
            get => _selectedTiebreak3Application;
            set
            {
                Set(ref _selectedTiebreak3Application, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
                ResetTiebreakStates();
            }
        }

        public IObservableCollection<MergeTypeInfo> MergeTypes { get; }

        public MergeTypeInfo SelectedMergeType
        {
            get => _selectedMergeType;
            set
            {
                Set(ref _selectedMergeType, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }

        public IObservableCollection<QualifyingGroupOption> QualifingGroups { get; }

        public QualifyingGroupOption SelectedQualifingGroup
        {
            get => _selectedQualifingGroup;
            set
            {
                Set(ref _selectedQualifingGroup, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }

        public IObservableCollection<EnumItemViewModel<MergeGrouping>> MergeGroups { get; }
        public bool ShowMergeOnPanel
        {
            get => _showMergeOnPanel;
            set => Set(ref _showMergeOnPanel, value);
        }

        public EnumItemViewModel<MergeGrouping> SelectedMergeGroup
        {
            get => _selectedMergeGroup;
            set
            {
                Set(ref _selectedMergeGroup, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }

        public bool ResultsBySubClass
        {
            get => _resultsBySubClass;
            set
            {
                Set(ref _resultsBySubClass, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }
        public bool ResultsByClass
        {
            get => _resultsByClass;
            set
            {
                Set(ref _resultsByClass, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }

        public string HeatPointsHeading
        {
            get => _heatPointsHeading;
            private set => Set(ref _heatPointsHeading, value);
        }
        public IObservableCollection<PointSchemeInfo> HeatPointSchemes { get; }
        public IObservableCollection<PointSchemeInfo> SelectedHeatPointSchemes { get; }

        public bool SplitHeatPointsByClass
        {
            get => _splitHeatPointsByClass;
            set
            {
                Set(ref _splitHeatPointsByClass, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }

        public bool ShowSplitHeatPointsByClass
        {
            get => _showSplitHeatPointsByClass;
            set => Set(ref _showSplitHeatPointsByClass, value);
        }


        public IObservableCollection<PointSchemeInfo> ChampPointSchemes { get; }

        public IObservableCollection<PointSchemeInfo> SelectedChampPointSchemes { get; }

        public bool SplitChampPointsByClass
        {
            get => _splitChampPointsByClass;
            set
            {
                Set(ref _splitChampPointsByClass, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }

        public bool ShowSplitChampPointsByClass
        {
            get => _showSplitChampPointsByClass;
            set => Set(ref _showSplitChampPointsByClass, value);
        }
        public int SessionsToCount
        {
            get => _sessionsToCount;
            set
            {
                Set(ref _sessionsToCount, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }

        public bool ShowChampPointsOptions
        {
            get => _showChampPointsOptions;
            set => Set(ref _showChampPointsOptions, value);
        }

        public short? ChampRound
        {
            get => _champRound;
            set
            {
                Set(ref _champRound, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }

        public string ChampSessionTypeCode
        {
            get => _champSessionTypeCode;
            set
            {
                Set(ref _champSessionTypeCode, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }

        public IObservableCollection<EnumItemViewModel<MergeBreakdownOption>> BreakdownOptions { get; }

        public EnumItemViewModel<MergeBreakdownOption> SelectedBreakdownOption
        {
            get => _selectedBreakdownOption;
            set
            {
                Set(ref _selectedBreakdownOption, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }
        public bool PublishAsLeaderboard
        {
            get => _publishAsLeaderboard;
            set
            {
                Set(ref _publishAsLeaderboard, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }


        public IObservableCollection<EnumItemViewModel<GridOption>> DefaultBestLaptimeOptions { get; }

        public EnumItemViewModel<GridOption> SelectedDefaultBestLaptimeOption
        {
            get => _selectedDefaultBestLaptimeOption;
            set
            {
                Set(ref _selectedDefaultBestLaptimeOption, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }

        public bool PlaceNonStartersAtBack
        {
            get => _placeNonStartersAtBack;
            set
            {
                Set(ref _placeNonStartersAtBack, value);
                NotifyOfPropertyChange(nameof(CanSaveChanges));
            }
        }

        /// <summary>
        /// Needs both valid input and a difference from the baseline. Most setters raise a
        /// notification for this property, so the bound Save button re-evaluates as fields change.
        /// </summary>
        public bool CanSaveChanges => IsValid() && IsDirty();

        /// <summary>
        /// Only the merge name, the merge option and the selected groups produce messages, and
        /// every other name returns null. The merge option fails when it is null or the -1
        /// placeholder.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                switch (columnName)
                {
                    case nameof(MergeName):
                        if (string.IsNullOrWhiteSpace(MergeName))
                            return "Please enter merge name";
                        break;

                    case nameof(SelectedMergeOption):
                    case nameof(MergeOptions): 
                        if (SelectedMergeOption == null || SelectedMergeOption.Id < 0)
                            return "Please select option";
                        break;

                    case nameof(SelectedGroups):
                        if (SelectedGroups.Count < 1)
                            return "Please select group(s)";
                        break;
                }

                return null;
            }
        }

        public string Error { get; }

        /// <summary>
        /// The list is cleared before the call, so a failed or throwing request leaves no days
        /// highlighted, and any exception is dropped. Each date gets an empty label.
        /// </summary>
        private async Task GetEventDates()
        {
            try
            {
                EventDates.Clear();
                var result = await _timingServiceClient.GetEventDates();
                if (result.Success)
                {
                    EventDates.AddRange(result.EventDates.Select(d => new HighlightedDate(d, string.Empty)));
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Declared async void, so the caller does not wait for loading. Lookups are awaited in
        /// sequence before the merge is read, because each stored value is matched with
        /// FirstOrDefault against these lists. The header reads "Copy merge" for copies, "Add
        /// merge" for a negative id, and "Edit merge" otherwise.
        /// </summary>
        public async void Show(int eventId, int mergeId, bool copy, bool multiEvent)
        {
            _eventId = eventId;
            _mergeId = copy ? -1 : mergeId;
            _qualifyingSessionsByEvent.Clear();

            // Set from the argument before LoadGroups, so the right kind of group is fetched. For
            // a stored merge the property is set again from the stored value further down.
            MultiEvent = multiEvent;

            Header = copy ? "Copy merge" : mergeId < 0 ? "Add merge" : "Edit merge";
            IsOpen = true;

            await LoadMergeTiebreaks();
            await LoadMergeTypes();

            await GetPointSchemes();
            await LoadGroups(eventId);

            var getEventResult = await _timingServiceClient.FindEvent(_eventId);
            var evt = getEventResult.Success ? getEventResult.Event : null;

            // If the event lookup fails, the picker starts at today's date.
            _currentEventDate = evt?.EventDate ?? DateTime.Today;
            _eventIds = new HashSet<int>{ _eventId };

            // Only a positive id loads a stored merge, and that includes copies, which differ only
            // in the -1 merge id and the " - copy" suffix. Any other id goes to SetDefaults.
            if (mergeId > 0)
            {

                var result = await _timingServiceClient.GetMerge(mergeId);
                if (result.Success)
                {
                    _merge = result.Merge;
                    MultiEvent = result.Merge.MultiEvent;
                    MergeName = copy ? result.Merge.Name + " - copy" : result.Merge.Name;
                    // Id >= 0 skips the placeholder. Its Item is the enum default, so it would
                    // otherwise match a stored option equal to that value.
                    SelectedMergeOption = MergeOptions.FirstOrDefault(x => x.Id >= 0 && x.Item == _merge.MergeOption);
                    SelectedMergeType = MergeTypes.FirstOrDefault(x=>x.MergeTypeId == result.Merge.MergeTypeId);
                    // A missing or unknown stored tiebreak falls back to the first entry, which is
                    // the -1 placeholder that LoadMergeTiebreaks puts at the top.
                    SelectedMergeTiebreak = MergeTiebreaks.FirstOrDefault(x=>result.Merge.MergeTiebreak!=null && x.MergeTiebreakId == result.Merge.MergeTiebreak.TiebreakId) ?? MergeTiebreaks.FirstOrDefault();

                    // A missing stored tiebreak or unknown ApplyTo falls back to NotDropped.
                    SelectedTiebreakApplication = TiebreakApplications.FirstOrDefault(x=>result.Merge.MergeTiebreak != null && x.Item ==
                                                                                         result.Merge.MergeTiebreak.ApplyTo) ?? TiebreakApplications.FirstOrDefault(x=>x.Item==MergeTiebreakApplication.NotDropped);
                    SelectedMerge2Tiebreak = MergeTiebreaks.FirstOrDefault(x=>result.Merge.MergeTiebreak2 != null && x.MergeTiebreakId == result.Merge.MergeTiebreak2.TiebreakId) ?? MergeTiebreaks.FirstOrDefault();

                    SelectedTiebreak2Application = TiebreakApplications.FirstOrDefault(x=>result.Merge.MergeTiebreak2 != null && x.Item ==
                                                                                          result.Merge.MergeTiebreak2.ApplyTo) ?? TiebreakApplications.FirstOrDefault(x=>x.Item==MergeTiebreakApplication.NotDropped);
                    SelectedMerge3Tiebreak = MergeTiebreaks.FirstOrDefault(x=>result.Merge.MergeTiebreak3 != null && x.MergeTiebreakId == result.Merge.MergeTiebreak3.TiebreakId ) ?? MergeTiebreaks.FirstOrDefault();

                    SelectedTiebreak3Application = TiebreakApplications.FirstOrDefault(x=>result.Merge.MergeTiebreak3 != null && x.Item ==
                                                                                          result.Merge.MergeTiebreak3.ApplyTo) ?? TiebreakApplications.FirstOrDefault(x=>x.Item==MergeTiebreakApplication.NotDropped);
                    ResultsBySubClass = result.Merge.ResultsBySubClass;
                    ResultsByClass = result.Merge.ResultsByClass;

                    // Falls back to Driver when the stored grouping is not in the list.
                    SelectedMergeGroup = MergeGroups.FirstOrDefault(x => x.Item == result.Merge.MergeOn) ?? MergeGroups.FirstOrDefault(x=>x.Item == MergeGrouping.Driver);
                    ShowMergeOnPanel = _merge.IsTeamEvent;

                    SelectedQualifingGroup = result.Merge.HasQualifyingGroups ? QualifingGroups.FirstOrDefault(g=>g.Number==result.Merge.NumberOfGroups) : QualifingGroups.First();

                    SelectedHeatPointSchemes.Clear();
                    // Selections are taken from the loaded scheme instances rather than built from
                    // the stored ids, so the multi-select control can match them by reference.
                    SelectedHeatPointSchemes.AddRange(HeatPointSchemes.Where(x=>result.Merge.HeatPointSchemeIds.Contains(x.PointSchemeId)));

                    SelectedChampPointSchemes.Clear();
                    SelectedChampPointSchemes.AddRange(ChampPointSchemes.Where(x=>result.Merge.ChampPointSchemeIds.Contains(x.PointSchemeId)));

                    // Loads sessions for the flyout's event plus every event stored on the merge.
                    // LoadGroups emptied SelectedGroups, so this filter pass lists nothing until
                    // the groups are restored below.
                    _eventIds.AddRange(result.Merge.EventIds);
                    await GetQualifyingSessions(_eventIds);

                    SelectedGroups.Clear();
                    // An empty stored filter selects every group. Otherwise a group is selected
                    // when a ticked filter entry names it, compared by competitor group id or race
                    // class id depending on that entry's Type.
                    SelectedGroups.AddRange(Groups.Where(g => result.Merge.GroupFiler.Length == 0 || result.Merge.GroupFiler.Any(grp => grp.Selected && g.Id == (grp.Type == CompetitorGroupFilterType.CompetitorGroup ? grp.CompetitorGroupId : grp.RaceClassId))));
                    FilterQualifyingSessions();

                    // Ticks are restored after filtering because filtering builds new items. Each
                    // item is looked up in the session id list or the merge id list according to
                    // its type, so equal ids of different types never collide.
                    foreach (var s in _availableQualifyingSessions)
                    {
                        s.Selected = s.Type == SessionListTypeInfo.QualifyingSession ? 
                            result.Merge.QualifyingSessionIds.Contains(s.Id) : 
                            result.Merge.QualifyingMergeIds.Contains(s.Id);
                    }


                    // For championship events the first points list is labelled "Heat points" and
                    // the champ options are shown. Otherwise the champ round and session code are
                    // cleared to null and "".
                    HeatPointsHeading = result.Merge.IsChampEvent ? "Heat points" : "Points";
                    ShowChampPointsOptions = result.Merge.IsChampEvent;
                    ChampRound = !result.Merge.IsChampEvent ? null : result.Merge.ChampRound;
                    ChampSessionTypeCode = !result.Merge.IsChampEvent ? "" : result.Merge.ChampSessionTypeCode ?? "";
                    SessionsToCount = result.Merge.SessionsToCount;

                    SelectedBreakdownOption = BreakdownOptions.FirstOrDefault(x => x.Item == result.Merge.BreakdownOption) ?? BreakdownOptions.FirstOrDefault();

                    PublishAsLeaderboard = result.Merge.PublishAsLeaderboard;
                    PlaceNonStartersAtBack = result.Merge.PlaceNonStartersAtBack;
                    // No matching grid option leaves the selection null, and SaveChanges then
                    // sends the enum default.
                    SelectedDefaultBestLaptimeOption = DefaultBestLaptimeOptions.FirstOrDefault(o => o.Item == result.Merge.DefaultBestLaptimeOption);
                }
            }
            else
            {
                // A new merge starts with the flyout event's sessions only. SetDefaults then
                // unticks everything and clears the group selection.
                await GetQualifyingSessions(new[] { _eventId });
                SetDefaults(evt);
            }
        }

        /// <summary>
        /// Fetches each event in turn, then filters once at the end instead of once per event.
        /// </summary>
        private async Task GetQualifyingSessions(IEnumerable<int> eventIds)
        {
            foreach (var evtId in eventIds)
            {
                await GetQualifyingSessionsForEvent(evtId);
            }

            FilterQualifyingSessions();
        }

        /// <summary>
        /// A failed fetch leaves any earlier cache entry for that event as it was. Merged sessions
        /// are dropped, so only qualifying sessions and qualifying merges remain.
        /// </summary>
        private async Task GetQualifyingSessionsForEvent(int eventId)
        {
            var result = await _timingServiceClient.GetEventSessionList(eventId);
            if (result.Success)
            {
                _qualifyingSessionsByEvent[eventId] = result.Sessions.Where(x => x.Type != SessionListTypeInfo.MergedSession).ToArray();
            }
        }

        /// <summary>
        /// A session is kept when its id list is non-null and shares at least one id with the
        /// selected groups. In multi-event mode those ids are race classes. For example, selected
        /// {4} keeps a session with GroupIds {2,4} and drops one with null ids.
        /// </summary>
        private void FilterQualifyingSessions()
        {
            var filteredGroupIds = SelectedGroups.Select(g => g.Id).ToList();
            var sessionInfos = _qualifyingSessionsByEvent.SelectMany(x => x.Value).Where(x =>
            {
                var ids = MultiEvent ? x.ClassIds : x.GroupIds;
                return ids != null && !(x.Type == SessionListTypeInfo.QualifyingMerge && x.Id == _mergeId) && ids.Any(g => filteredGroupIds.Contains(g));
            }).ToList();


            // Snapshot of the ticked items, taken before Clear so ticks survive the rebuild.
            var selectedSessions = _availableQualifyingSessions.Where(s => s.Selected).ToList();

            _availableQualifyingSessions.Clear();
            _availableQualifyingSessions.AddRange(sessionInfos.Select(s =>
            {
                // Rebuilt items are new objects, so a carried-over tick is matched by type, id and
                // event id, not by reference.
                var sessionSelectionItem = new SessionSelectionItem(s, selectedSessions.Any(ss=>ss.Type == s.Type && ss.Id == s.Id && ss.EventId == s.EventId));
                // Ticking or unticking a session changes both validity and dirtiness, so the Save
                // button state is refreshed on any change to the item.
                sessionSelectionItem.PropertyChanged += (sender, args) =>
                {
                    NotifyOfPropertyChange(nameof(CanSaveChanges));
                };
                return sessionSelectionItem;
            }));
        }

        /// <summary>
        /// Clears both lists first, which also clears the selection through its change handler.
        /// Multi-event mode lists all race classes from GetRaceClasses(false); otherwise it lists
        /// the event's competitor groups, where a default group takes its race class's code.
        /// </summary>
        private async Task LoadGroups(int eventId)
        {
            Groups.Clear();
            SelectedGroups.Clear();
            if (MultiEvent)
            {
                var raceClassesResult = await _timingServiceClient.GetRaceClasses(false);
                if (raceClassesResult.Success)
                {
                    Groups.AddRange(raceClassesResult.Classes.Select(c=>
                        new SelectionItem
                        {
                            Id = c.RaceClassId,
                            Name = c.Name,
                            Code = c.Code
                        }));
                }
            }
            else
            {
                var competitorGroupsResult = await _timingServiceClient.GetCompetitorGroups(eventId);
                if (competitorGroupsResult.Success)
                {
                    Groups.AddRange(competitorGroupsResult.CompetitorGroups.Select(c =>
                        new SelectionItem
                        {
                            Id = c.Id,
                            Name = FormatGroupName(c.Name, c.IsDefault, c.RaceClass),
                            Code = c.IsDefault? c.RaceClass.Code : c.Code,
                        }));
                }
            }
        }

        /// <summary>
        /// A group named "Juniors" in class "Karts" shows as "Juniors (Karts)". A default group, or
        /// one named the same as its class, shows the name alone.
        /// </summary>
        private string FormatGroupName(string name, bool isDefault, RaceClassInfo raceClass)
        {
            if (isDefault || name == raceClass.Name)
            {
                return name;
            }

            return name + " (" + raceClass.Name + ")";
        }

        /// <summary>
        /// Always replaces the baseline with an empty MergeInfo. Field values are reset only when
        /// the event was found. An event with exactly one group gets that group preselected, which
        /// in turn fills the session list through the selection handler.
        /// </summary>
        private void SetDefaults(EventInfo eventInfo)
        {
            _merge = new MergeInfo();
            if (eventInfo != null)
            {
                MergeName = string.Empty;

                ShowMergeOnPanel = eventInfo.IsTeamEvent;

                SelectedMergeOption = MergeOptions.First();
                SelectedMergeType = MergeTypes.FirstOrDefault();
                SelectedMergeTiebreak = MergeTiebreaks.FirstOrDefault();
                SelectedTiebreakApplication = TiebreakApplications.FirstOrDefault(x => x.Item == MergeTiebreakApplication.NotDropped);
                SelectedMerge2Tiebreak = MergeTiebreaks.FirstOrDefault();
                SelectedTiebreak2Application = TiebreakApplications.FirstOrDefault(x => x.Item == MergeTiebreakApplication.NotDropped);
                SelectedMerge3Tiebreak = MergeTiebreaks.FirstOrDefault();
                SelectedTiebreak3Application = TiebreakApplications.FirstOrDefault(x => x.Item == MergeTiebreakApplication.NotDropped);
                ResultsBySubClass = false;
                ResultsByClass = false;

                SelectedMergeGroup = MergeGroups.FirstOrDefault(x=>x.Item == MergeGrouping.Driver);

                SelectedQualifingGroup = QualifingGroups.First();

                SelectedHeatPointSchemes.Clear();
                // Whether either split is on or offered depends on the event having two or more
                // championships.
                SplitHeatPointsByClass = eventInfo.Championships.Length > 1;
                ShowSplitHeatPointsByClass = false;

                SelectedChampPointSchemes.Clear();
                SplitChampPointsByClass = false;
                ShowSplitChampPointsByClass = eventInfo.Championships.Length > 1;

                SelectedBreakdownOption = BreakdownOptions.FirstOrDefault(x=>x.Item == MergeBreakdownOption.Breakdown);

                PublishAsLeaderboard = false;
                PlaceNonStartersAtBack = false;

                SelectedDefaultBestLaptimeOption = DefaultBestLaptimeOptions.First(o=>o.Item == GridOption.QualifyingGroupAsc);

                // Unticks whatever the earlier filter pass listed, so a new merge starts with no
                // input sessions.
                foreach (var s in _availableQualifyingSessions)
                {
                    s.Selected = false;
                }

                SelectedGroups.Clear();
                if (Groups.Count == 1)
                {
                    SelectedGroups.Add(Groups.First());
                }

                HeatPointsHeading = eventInfo.IsChampEvent ? "Heat points" : "Points";
                ShowChampPointsOptions = eventInfo.IsChampEvent;
                ChampRound = null;
                ChampSessionTypeCode = "";
                SessionsToCount = 0;
            }
        }

        /// <summary>
        /// One server list feeds both the heat and champ schemes. A list is replaced only when it
        /// is empty or its sorted ids differ, so ids {3,1} against a server list of {1,3} keep the
        /// existing instances. On replacement that list's selection is cleared, because it would
        /// point at discarded objects.
        /// </summary>
        private async Task GetPointSchemes()
        {
            var result = await _timingServiceClient.GetPointSchemes(false);
            if (result.Success)
            {
                if (HeatPointSchemes.Count == 0 || !HeatPointSchemes.Select(x => x.PointSchemeId).OrderBy(x=>x).SequenceEqual(result.PointSchemes.Select(x => x.PointSchemeId).OrderBy(x=>x)))
                {
                    HeatPointSchemes.Clear();
                    SelectedHeatPointSchemes.Clear();
                    HeatPointSchemes.AddRange(result.PointSchemes);
                }

                if (ChampPointSchemes.Count == 0 || !ChampPointSchemes.Select(x => x.PointSchemeId).OrderBy(x=>x).SequenceEqual(result.PointSchemes.Select(x => x.PointSchemeId).OrderBy(x=>x)))
                {
                    ChampPointSchemes.Clear();
                    SelectedChampPointSchemes.Clear();
                    ChampPointSchemes.AddRange(result.PointSchemes);
                }
            }
             
        }

        /// <summary>
        /// Replaced only when empty or when the sorted ids differ from the server's, so the current
        /// instances, and any selection pointing at them, survive a reload with the same types.
        /// </summary>
        private async Task LoadMergeTypes()
        {
            var result = await _timingServiceClient.GetMergeTypes();
            if (result.Success)
            {
                if (MergeTypes.Count == 0 ||
                    !MergeTypes.Select(x => x.MergeTypeId).OrderBy(x=>x).SequenceEqual(result.MergeTypes.Select(x => x.MergeTypeId).OrderBy(x=>x)))
                {
                    MergeTypes.Clear();
                    MergeTypes.AddRange(result.MergeTypes);
                }
            }
        }

        /// <summary>
        /// The "&lt;select tiebreak&gt;" entry with id -1 is inserted first. It is the fallback
        /// selection in Show and SetDefaults, and the value the Enable flags treat as no tiebreak.
        /// </summary>
        private async Task LoadMergeTiebreaks()
        {
            var result = await _timingServiceClient.GetMergeTiebreaks();
            if (result.Success)
            {
                if (MergeTiebreaks.Count == 0 ||
                    !MergeTiebreaks.Select(x => x.MergeTiebreakId).OrderBy(x=>x).SequenceEqual(result.MergeTiebreaks.Select(x => x.MergeTiebreakId).OrderBy(x=>x)))
                {
                    MergeTiebreaks.Clear();
                    MergeTiebreaks.Add(new MergeTiebreakInfo { MergeTiebreakId = -1, MergeTiebreakName = "<select tiebreak>"});
                    MergeTiebreaks.AddRange(result.MergeTiebreaks);
                }
            }
        }

        /// <summary>
        /// Searches one whole day: for a selected time of 14:30 the range runs from that day's
        /// midnight to the next midnight. A failed call keeps the previous results, an empty list
        /// shows a message naming the day, and exceptions are ignored.
        /// </summary>
        private async Task FindEvents()
        {

            try
            {
                ShowNoEventsMessage = false;
                var date = SelectedEventDate.Date;

                var result = await _timingServiceClient.FindEvents(date, date.AddDays(1));

                if (result.Success)
                {
                    Events.Clear();

                    Events.AddRange(
                        result.Events.OrderBy(x => x.StartTime)
                            .Select(MapEvent));
                }

                if (Events.Count < 1)
                {
                    ShowNoEventsMessage = true;
                    NoEventsMessage = $"No events found for {@date:dd MMM yyyy}";
                }

            }
            catch (Exception)
            {

            }
        }

        private EventViewModel MapEvent(EventListInfo e)
        {
            return UpdateEventViewModel(new EventViewModel{EventId = e.EventId}, e);
        }

        /// <summary>
        /// Start time falls back to the event date when none is set. IsCurrent marks the event the
        /// flyout was opened for.
        /// </summary>
        private EventViewModel UpdateEventViewModel(EventViewModel vm, EventListInfo e)
        {
            vm.EventName = e.Name;
            vm.EventType = e.EventType.Description();
            vm.StartTime = e.StartTime ?? e.EventDate;
            vm.IsStarted = e.IsStarted;
            vm.IsComplete = e.IsComplete;
            vm.IsCurrent = e.EventId == _eventId;

            return vm;
        }

        /// <summary>
        /// An event already loaded returns early and leaves the overlay open. A new event has its
        /// sessions fetched and refiltered, keeping existing ticks through the filter's carry-over,
        /// and then the overlay closes.
        /// </summary>
        public async Task SelectEvent(EventViewModel evt)
        {
            //prevent selecting the same event more than once
            if(_eventIds.Contains(evt.EventId))
                return;


            _eventIds.Add(evt.EventId);
            await GetQualifyingSessionsForEvent(evt.EventId);
            FilterQualifyingSessions();


            ShowEventSelectionOverlay = false;
        }

        /// <summary>
        /// The Enable flags are computed, so these notifications are how the view learns that a
        /// tiebreak or application choice has changed them. Every tiebreak and application setter
        /// calls this.
        /// </summary>
        public void ResetTiebreakStates()
        {
            NotifyOfPropertyChange(nameof(EnableMerge2Tiebreak));
            NotifyOfPropertyChange(nameof(EnableTiebreak2Application));
            NotifyOfPropertyChange(nameof(EnableMerge3Tiebreak));
            NotifyOfPropertyChange(nameof(EnableTiebreak3Application));
        }

        /// <summary>
        /// Declared async void and reached through the Save button. The first tiebreak id is sent
        /// as chosen, while the second and third are sent as null unless they are real tiebreaks
        /// (id &gt;= 1). Ticked items are split into session ids and merge ids by type. A positive
        /// merge id updates, and anything else, including a copy, adds to the flyout's event. The
        /// flyout stays open when the call fails.
        /// </summary>
        public async void SaveChanges()
        {
            var args = new UpdateMergeParams
            {
                EventId = _eventId,
                MergeName = MergeName,
                MergeTypeId = SelectedMergeType.MergeTypeId,
                MergeOption = SelectedMergeOption.Item,
                MergeTiebreakId = SelectedMergeTiebreak.MergeTiebreakId,
                TiebreakApplication = SelectedTiebreakApplication.Item,
                MergeTiebreak2Id = (SelectedMerge2Tiebreak != null && SelectedMerge2Tiebreak.MergeTiebreakId >= 1) ? (int?) SelectedMerge2Tiebreak.MergeTiebreakId : null,
                Tiebreak2Application = SelectedTiebreak2Application.Item,
                MergeTiebreak3Id = (SelectedMerge2Tiebreak != null && SelectedMerge3Tiebreak.MergeTiebreakId >= 1) ? (int?) SelectedMerge3Tiebreak.MergeTiebreakId : null,
                Tiebreak3Application = SelectedTiebreak3Application.Item,
                MergeOn = SelectedMergeGroup.Item,

                HeatPointSchemeIds = SelectedHeatPointSchemes.Select(x => x.PointSchemeId).ToArray(),
                SplitHeatPointsByClass = SplitHeatPointsByClass,

                ChampPointSchemeIds = SelectedChampPointSchemes.Select(x => x.PointSchemeId).ToArray(),
                SplitChampPointsByClass = SplitChampPointsByClass,
                ChampRound = ChampRound,
                ChampSessionTypeCode = ChampSessionTypeCode,

                QualifyingSessionIds = _availableQualifyingSessions.Where(x=>x.Type == SessionListTypeInfo.QualifyingSession && x.Selected).Select(x=>x.Id).ToArray(),
                QualifyingMergeIds = _availableQualifyingSessions.Where(x=>x.Type == SessionListTypeInfo.QualifyingMerge && x.Selected).Select(x=>x.Id).ToArray(),
                SessionsToCount = SessionsToCount,

                GroupFilter= SelectedGroups.Select(x=>x.Id).ToArray(),
                HasQualifyingGroups = SelectedQualifingGroup.Number > 0,
                NumberOfGroups = SelectedQualifingGroup.Number,

                ResultsBySubClass = ResultsBySubClass,
                ResultsByClass = ResultsByClass,

                BreakdownOption = SelectedBreakdownOption.Item,
                PublishAsLeaderboard = PublishAsLeaderboard,
                PlaceNonStartersAtBack = PlaceNonStartersAtBack,
                MultiEvent = MultiEvent,
                DefaultBestLaptimeOption = SelectedDefaultBestLaptimeOption?.Item ?? default(GridOption),
            };

            bool success;
            if (_mergeId > 0)
            {
                success = (await _timingServiceClient.UpdateMerge(_mergeId, args)).Success;
            }
            else
            {
                success = (await _timingServiceClient.AddMerge(_eventId, args)).Success;
            }

            if (success)
            {
                IsOpen = false;
            }
        }

        /// <summary>
        /// The placeholder tiebreak counts as chosen here, but the placeholder option does not.
        /// Groups are not checked directly, yet at least one ticked session already implies a group
        /// is selected, because no session is listed without one.
        /// </summary>
        private bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(MergeName) &&
                   SelectedMergeType != null &&
                   SelectedMergeTiebreak != null &&
                   SelectedMergeOption != null && SelectedMergeOption.Id >= 0 &&
                   _availableQualifyingSessions.Any(x=>x.Selected) &&
                   SelectedBreakdownOption != null;
        }

        /// <summary>
        /// A null baseline always counts as changed. Id lists are compared as sorted sequences, so
        /// stored heat schemes {5,2} and selected {2,5} count as unchanged.
        /// </summary>
        private bool IsDirty()
        {
            return  _merge == null ||
                    MergeName != _merge.Name ||
                    SplitHeatPointsByClass != _merge.SplitHeatPointsByClass ||
                    !_merge.HeatPointSchemeIds.OrderBy(x=>x).SequenceEqual(SelectedHeatPointSchemes.Select(x => x.PointSchemeId).OrderBy(x=>x)) ||
                    SplitChampPointsByClass != _merge.SplitChampPointsByClass ||
                    !_merge.ChampPointSchemeIds.OrderBy(x=>x).SequenceEqual(SelectedChampPointSchemes.Select(x => x.PointSchemeId).OrderBy(x=>x)) ||
                    _merge.ChampRound != ChampRound ||
                    _merge.ChampSessionTypeCode != ChampSessionTypeCode ||
                    _merge.MergeOption != SelectedMergeOption.Item ||
                    _merge.MergeTypeId != SelectedMergeType?.MergeTypeId ||
                    _merge.MergeTiebreak?.TiebreakId != SelectedMergeTiebreak?.MergeTiebreakId ||
                    _merge.PlaceNonStartersAtBack != PlaceNonStartersAtBack ||
                    _merge.BreakdownOption != SelectedBreakdownOption?.Item ||
                    _merge.PublishAsLeaderboard != PublishAsLeaderboard ||
                    !_merge.QualifyingSessionIds.OrderBy(x=>x).SequenceEqual(_availableQualifyingSessions.Where(x=>x.Type == SessionListTypeInfo.QualifyingSession && x.Selected).Select(x=>x.Id).OrderBy(x=>x)) ||
                    !_merge.QualifyingMergeIds.OrderBy(x => x).SequenceEqual(_availableQualifyingSessions.Where(x => x.Type == SessionListTypeInfo.QualifyingMerge && x.Selected).Select(x => x.Id).OrderBy(x => x)) || 
                    IsGroupClassFilterDirty ||
                    _merge.DefaultBestLaptimeOption != SelectedDefaultBestLaptimeOption?.Item;
        }

        /// <summary>
        /// Only ticked stored filter entries count, read as race class ids in multi-event mode and
        /// as competitor group ids otherwise. IsDirty reaches this only after its null check on the
        /// baseline.
        /// </summary>
        private bool IsGroupClassFilterDirty =>
            !_merge.GroupFiler.Where(x=>x.Selected).Select(x=>MultiEvent ? x.RaceClassId : x.CompetitorGroupId).OrderBy(x=>x).SequenceEqual(SelectedGroups.Select(x=>x.Id).OrderBy(x=>x));

        /// <summary>
        /// Choice of how many qualifying groups the merge uses, paired with the label shown in the
        /// list.
        /// </summary>
        public class QualifyingGroupOption
        {
            public int Number { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Wraps one session list entry for the picker. The view sorts and groups by the property
        /// names EventDate, Type, ScheduledStartTime and FormattedEventName, so renaming these
        /// members silently breaks sorting and grouping.
        /// </summary>
        public class SessionSelectionItem : NotifyObject
        {
            private readonly SessionListInfo _item;
            private bool _selected;

            public SessionSelectionItem(SessionListInfo item, bool selected)
            {
                _item = item;
                _selected = selected;
            }

            /// <summary>
            /// Grouping key in multi-event mode: the short date, then the event name.
            /// </summary>
            public string FormattedEventName => _item.EventDate.ToShortDateString() + " - " + _item.EventName;
            public string SessionName => _item.Name;
            public SessionListTypeInfo Type => _item.Type;
            public int Id => _item.Id;
            public int EventId => _item.EventId;
            public DateTime EventDate => _item.EventDate;
            public DateTime? ScheduledStartTime => _item.ScheduledStartTime;

            public Action<bool> SelectedChanged { get; set; }

            /// <summary>
            /// Set raises PropertyChanged only for a new value, which the view model listens to.
            /// SelectedChanged is invoked on every assignment, even an unchanged one.
            /// </summary>
            public bool Selected
            {
                get => _selected;
                set
                {
                    Set(ref _selected, value);
                    SelectedChanged?.Invoke(value);
                }
            }
        }

        
    }
}
