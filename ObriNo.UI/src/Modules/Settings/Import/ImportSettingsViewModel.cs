/*
 * Lets the user view and edit the defaults that the timing service applies when importing classes:
 * formats, tracks, points schemes, the finals grid, durations, thresholds and result merge
 * settings. On activation one service call returns the stored defaults together with every option
 * list, and stored ids are matched back to option objects to rebuild the selections. Save reverses
 * this by turning selections into ids and class-keyed dictionaries, then sending them in one call.
 * Three override collections take the last loaded format, class and track lists through Add
 * handlers, so those fields must be set before rows are added. Load and save errors reach the user
 * only through ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command.Import;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using Caliburn.Micro;
using RaceManagement.Core.Model.Tiebreaks;

namespace ObriNo.UI.Modules.Settings.Import
{
    /// <summary>
    /// Every property change below goes through Set or NotifyOfPropertyChange from the base class
    /// chain, so views bound to these properties refresh when LoadSettings assigns them.
    /// </summary>
    public class ImportSettingsViewModel : ScreenEx, ISettingsViewModel
    {
        /// <summary>
        /// The only dependency. Both LoadSettings and Save reach the service through its Import
        /// member.
        /// </summary>
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Holds the format view models from the last successful load and is null before that.
        /// Override rows receive this exact list, so DefaultFormats, the rows and their selections
        /// share the same instances.
        /// </summary>
        private IEnumerable<ImportFormatViewModel> _formats;
        /// <summary>
        /// Class list from the last successful load. LoadSettings uses it both to fill override
        /// rows and to look up class codes, so it is assigned before any row is built.
        /// </summary>
        private IEnumerable<RaceClassInfo> _classes;
        /// <summary>
        /// Track list from the last successful load, given to DefaultTracks and to every class
        /// track row.
        /// </summary>
        private IEnumerable<TrackInfo> _tracks;
        private ImportFormatViewModel _selectedDefaultFormat;
        private GridTypeInfo _selectedFinalGridType;
        private GridTiebreakInfo _selectedFinalGridTiebreak;
        private bool _splitHeatGridPointsByClass;
        private bool _splitFinalPointsBySubClass;
        /// <summary>
        /// All durations are held as strings and passed to and from the service unchanged; no
        /// parsing or validation happens in this class.
        /// </summary>
        private string _practiceDuration;
        private string _heatDuration;
        private string _bFinalDuration;
        private string _aFinalDuration;
        /// <summary>
        /// The integer thresholds, qualifier counts and promotion counts are copied straight from
        /// HeatSettings on load and back on save, with no range checks here.
        /// </summary>
        private int _multiPracticeThreshold;
        private int _bFinalThreshold;
        private int _aFinalAutoQualifiers;
        private int _numberToPromoteFromB;
        /// <summary>
        /// Holds one of the three group constants below, or null when the stored value matched none
        /// of them.
        /// </summary>
        private string _selectedMultiGroupPracticeType;
        private bool _splitHeatChampPointsByClass;
        private string _errorMessage;
        private bool _overallResultMerge;
        private MergeTypeInfo _selectedMergeType;
        private MergeTiebreakInfo _selectedMergeTiebreak;
        /// <summary>
        /// Wraps a MergeOptions value; Save reads its Item.
        /// </summary>
        private EnumItemViewModel<MergeOptions> _selectedMergeOption;
        private int _mergeScoresToCount;
        private bool _splitMergeByClass;
        private bool _autoPrintResults;
        /// <summary>
        /// The second and third merge tiebreaks, together with their application choices, follow
        /// the same pattern as the first and are only enabled once the earlier link in the chain
        /// holds a real tiebreak.
        /// </summary>
        private MergeTiebreakInfo _selectedMergeTiebreak2;
        private MergeTiebreakInfo _selectedMergeTiebreak3;
        private EnumItemViewModel<MergeTiebreakApplication> _selectedTiebreakApplication;
        private EnumItemViewModel<MergeTiebreakApplication> _selectedTiebreak2Application;
        private EnumItemViewModel<MergeTiebreakApplication> _selectedTiebreak3Application;
        /// <summary>
        /// Backs MultiTrackConfigs, which also controls whether the multi-track panel is visible.
        /// </summary>
        private bool _multiTrackConfigs;
        private TrackInfo _selectedDefaultTrack;
        private int _defaultHeatsPerDriver;
        private string _cFinalDuration;
        private int _bFinalAutoQualifiers;

        /// <summary>
        /// These strings serve both as the displayed choices and as the values saved in
        /// MultiGroupDefault. Editing the text changes what gets stored, and values saved earlier
        /// would then no longer match on load.
        /// </summary>
        public const string OneGroup = "One group";
        public const string TwoGroup = "Two groups";
        public const string OddAndEvenGroup = "Odds/Evens";

        /// <summary>
        /// A fixed position value required by ISettingsViewModel. Show is likewise fixed at true.
        /// </summary>
        public int Order => 80;

        public bool Show => true;

        /// <summary>
        /// After a load this holds the same instances as _formats, which lets SelectedDefaultFormat
        /// be found by reference in the bound list.
        /// </summary>
        public IObservableCollection<ImportFormatViewModel> DefaultFormats { get; }

        /// <summary>
        /// On save, rows without both a class and a format are dropped, and when several rows name
        /// the same class code only the first one is kept.
        /// </summary>
        public IObservableCollection<ClassFormatViewModel> ClassFormatOverrides { get; }
        /// <summary>
        /// Rows carry per-class practice, heat, B final and A final durations. On save, rows
        /// without a class are skipped and duplicate class codes keep the first row.
        /// </summary>
        public IObservableCollection<ClassDurationSettingsViewModel> ClassDurationOverrides { get; }

        /// <summary>
        /// ShowMultiTrackSettings is computed from this flag, so the setter raises a change for it
        /// explicitly; without that, the bound panel would not appear or hide when the flag
        /// changes.
        /// </summary>
        public bool MultiTrackConfigs
        {
            get => _multiTrackConfigs;
            set
            {
                Set(ref _multiTrackConfigs, value);
                NotifyOfPropertyChange(nameof(ShowMultiTrackSettings));
            }
        }
        public bool ShowMultiTrackSettings => MultiTrackConfigs;
        /// <summary>
        /// Built from the service's track list. ClassDefaultTracks rows pick from the same list.
        /// </summary>
        public IObservableCollection<TrackInfo> DefaultTracks { get; }
        public IObservableCollection<ClassTrackSettingsViewModel> ClassDefaultTracks { get; }

        /// <summary>
        /// Each points setting comes as a pair: the full scheme list and the selected subset.
        /// Selections are made by filtering the full list, so both collections hold the same
        /// objects.
        /// </summary>
        public IObservableCollection<PointSchemeInfo> HeatGridPoints { get; }
        public IObservableCollection<PointSchemeInfo> SelectedHeatGridPoints { get; }

        /// <summary>
        /// After a load the first entry is a synthetic "No finals" item with id -1, followed by the
        /// service's grid types.
        /// </summary>
        public IObservableCollection<GridTypeInfo> FinalGridTypes { get; }
        public IObservableCollection<GridTiebreakInfo> FinalGridTiebreaks { get; }

        public IObservableCollection<PointSchemeInfo> HeatChampPoints { get; }
        public IObservableCollection<PointSchemeInfo> SelectedHeatChampPoints { get; }

        public IObservableCollection<PointSchemeInfo> CFinalChampPoints { get; }
        public IObservableCollection<PointSchemeInfo> SelectedCFinalChampPoints { get; }

        public IObservableCollection<PointSchemeInfo> BFinalChampPoints { get; }
        public IObservableCollection<PointSchemeInfo> SelectedBFinalChampPoints { get; }

        public IObservableCollection<PointSchemeInfo> AFinalChampPoints { get; }
        public IObservableCollection<PointSchemeInfo> SelectedAFinalChampPoints { get; }
        /// <summary>
        /// A fixed list filled in the constructor and never reloaded from the service.
        /// </summary>
        public IObservableCollection<string> MultiGroupPracticeTypes { get; }
        public ImportFormatViewModel SelectedDefaultFormat
        {
            get => _selectedDefaultFormat;
            set => Set(ref _selectedDefaultFormat, value);
        }

        public int DefaultHeatsPerDriver
        {
            get => _defaultHeatsPerDriver;
            set => Set(ref _defaultHeatsPerDriver, value);
        }

        public GridTypeInfo SelectedFinalGridType
        {
            get => _selectedFinalGridType;
            set => Set(ref _selectedFinalGridType, value);
        }

        public GridTiebreakInfo SelectedFinalGridTiebreak
        {
            get => _selectedFinalGridTiebreak;
            set => Set(ref _selectedFinalGridTiebreak, value);
        }

        public TrackInfo SelectedDefaultTrack
        {
            get => _selectedDefaultTrack;
            set => Set(ref _selectedDefaultTrack, value);
        }

        public bool SplitHeatGridPointsByClass
        {
            get => _splitHeatGridPointsByClass;
            set => Set(ref _splitHeatGridPointsByClass, value);
        }

        public bool SplitFinalPointsBySubClass
        {
            get => _splitFinalPointsBySubClass;
            set => Set(ref _splitFinalPointsBySubClass, value);
        }

        public bool SplitHeatChampPointsByClass
        {
            get => _splitHeatChampPointsByClass;
            set => Set(ref _splitHeatChampPointsByClass, value);
        }

        public string PracticeDuration
        {
            get => _practiceDuration;
            set => Set(ref _practiceDuration, value);
        }

        public string HeatDuration
        {
            get => _heatDuration;
            set => Set(ref _heatDuration, value);
        }

        public string CFinalDuration
        {
            get => _cFinalDuration;
            set => Set(ref _cFinalDuration, value);
        }

        public string BFinalDuration
        {
            get => _bFinalDuration;
            set => Set(ref _bFinalDuration, value);
        }

        public string AFinalDuration
        {
            get => _aFinalDuration;
            set => Set(ref _aFinalDuration, value);
        }

        /// <summary>
        /// C final threshold backing field, copied to and from HeatSettings.CFinalThreshold.
        /// </summary>
        private int _cFinalThreshold;

        public int MultiPracticeThreshold
        {
            get => _multiPracticeThreshold;
            set => Set(ref _multiPracticeThreshold, value);
        }

        public string SelectedMultiGroupPracticeType
        {
            get => _selectedMultiGroupPracticeType;
            set => Set(ref _selectedMultiGroupPracticeType, value);
        }

        public int CFinalThreshold
        {
            get => _cFinalThreshold;
            set => Set(ref _cFinalThreshold, value);
        }

        public int BFinalThreshold
        {
            get => _bFinalThreshold;
            set => Set(ref _bFinalThreshold, value);
        }

        public int BFinalAutoQualifiers
        {
            get => _bFinalAutoQualifiers;
            set => Set(ref _bFinalAutoQualifiers, value);
        }

        public int AFinalAutoQualifiers
        {
            get => _aFinalAutoQualifiers;
            set => Set(ref _aFinalAutoQualifiers, value);
        }

        /// <summary>
        /// Backing field for the number promoted from the C final, stored as NumberToPromoteFromC.
        /// </summary>
        private int _numberToPromoteFromC;

        public int NumberToPromoteFromC
        {
            get => _numberToPromoteFromC;
            set => Set(ref _numberToPromoteFromC, value);
        }

        public int NumberToPromoteFromB
        {
            get => _numberToPromoteFromB;
            set => Set(ref _numberToPromoteFromB, value);
        }

        public bool AutoPrintResults
        {
            get => _autoPrintResults;
            set => Set(ref _autoPrintResults, value);
        }

        /// <summary>
        /// ShowMergeOptionsPanel mirrors this flag, so the setter notifies it. The merge settings
        /// are saved whether this flag is on or off.
        /// </summary>
        public bool OverallResultMerge
        {
            get => _overallResultMerge;
            set
            {
                Set(ref _overallResultMerge, value);
                NotifyOfPropertyChange(nameof(ShowMergeOptionsPanel));
            }
        }

        public bool ShowMergeOptionsPanel => OverallResultMerge;
        /// <summary>
        /// All merge pickers are filled during LoadSettings. MergeTiebreaks additionally gets a
        /// placeholder item with id -1 at its front.
        /// </summary>
        public IObservableCollection<MergeTypeInfo> MergeTypes { get; }
        public IObservableCollection<MergeTiebreakInfo> MergeTiebreaks { get; }
        public IObservableCollection<EnumItemViewModel<MergeTiebreakApplication>> TiebreakApplications { get; }
        public IObservableCollection<EnumItemViewModel<MergeOptions>> MergeOptions { get; }
        public IObservableCollection<PointSchemeInfo> MergeChampPoints { get; }
        public IObservableCollection<PointSchemeInfo> SelectedMergeChampPoints { get; }

        public MergeTypeInfo SelectedMergeType
        {
            get => _selectedMergeType;
            set => Set(ref _selectedMergeType, value);
        }

        /// <summary>
        /// Every tiebreak selector and application setter calls this, because the Enable flags are
        /// computed and depend on several selections; without these notifications the view would
        /// not re-evaluate them when an earlier tiebreak changes.
        /// </summary>
        public void SetTiebreakStates()
        {
            // Each flag is recomputed from the current selections when the view reads it, so the
            // order of these notifications makes no difference.
            NotifyOfPropertyChange(() => EnableTiebreakApplications);
            NotifyOfPropertyChange(() => EnableMergeTiebreak2);
            NotifyOfPropertyChange(() => EnableTiebreak2Option);
            NotifyOfPropertyChange(() => EnableMergeTiebreak3);
            NotifyOfPropertyChange(() => EnableTiebreak3Option);
        }

        /// <summary>
        /// Changing the first tiebreak can switch on or off both its own application picker and the
        /// whole second and third stage, which is why the setter re-raises every Enable flag.
        /// </summary>
        public MergeTiebreakInfo SelectedMergeTiebreak
        {
            get => _selectedMergeTiebreak;
            set
            {
                Set(ref _selectedMergeTiebreak, value);
                SetTiebreakStates();
            }
        }

        /// <summary>
        /// The application choice does not affect any Enable flag, but its setter re-raises them
        /// all anyway, just like the tiebreak setters.
        /// </summary>
        public EnumItemViewModel<MergeTiebreakApplication> SelectedTiebreakApplication
        {
            get => _selectedTiebreakApplication;
            set
            {
                Set(ref _selectedTiebreakApplication, value);
                SetTiebreakStates();
            }
        }

        /// <summary>
        /// The first tiebreak's application is enabled only when a real tiebreak is chosen; the
        /// "&lt;select tiebreak&gt;" placeholder has id -1, so any id of zero or less counts as
        /// none.
        /// </summary>
        public bool EnableTiebreakApplications => SelectedMergeTiebreak != null && SelectedMergeTiebreak.MergeTiebreakId > 0;

        public MergeTiebreakInfo SelectedMergeTiebreak2
        {
            get => _selectedMergeTiebreak2;
            set
            {
                Set(ref _selectedMergeTiebreak2, value);
                SetTiebreakStates();
            }
        }

        /// <summary>
        /// Uses the same test as EnableTiebreakApplications. For example, with the placeholder (id
        /// -1) as the first tiebreak the second picker is disabled, and with a tiebreak of id 3 it
        /// is enabled.
        /// </summary>
        public bool EnableMergeTiebreak2 => SelectedMergeTiebreak != null && SelectedMergeTiebreak.MergeTiebreakId > 0;

        public EnumItemViewModel<MergeTiebreakApplication> SelectedTiebreak2Application
        {
            get => _selectedTiebreak2Application;
            set
            {
                Set(ref _selectedTiebreak2Application, value);
                SetTiebreakStates();
            }
        }

        /// <summary>
        /// Tiebreak 2's application needs both a real first tiebreak and a real second one, so the
        /// chain can only be filled in order.
        /// </summary>
        public bool EnableTiebreak2Option => EnableMergeTiebreak2 && SelectedMergeTiebreak2 != null && SelectedMergeTiebreak2.MergeTiebreakId > 0;

        /// <summary>
        /// Stored as MergeTiebreak3 on save when its id is above zero.
        /// </summary>
        public MergeTiebreakInfo SelectedMergeTiebreak3
        {
            get => _selectedMergeTiebreak3;
            set
            {
                Set(ref _selectedMergeTiebreak3, value);
                SetTiebreakStates();
            }
        }

        /// <summary>
        /// The third tiebreak picker opens only once the second holds a real tiebreak, which in
        /// turn needs a real first one.
        /// </summary>
        public bool EnableMergeTiebreak3 => EnableMergeTiebreak2 && SelectedMergeTiebreak2 != null && SelectedMergeTiebreak2.MergeTiebreakId > 0;

        public EnumItemViewModel<MergeTiebreakApplication> SelectedTiebreak3Application
        {
            get => _selectedTiebreak3Application;
            set
            {
                Set(ref _selectedTiebreak3Application, value);
                SetTiebreakStates();
            }
        }

        /// <summary>
        /// True only when all three tiebreaks are real. For example, tiebreak 1 with id 2, tiebreak
        /// 2 as the placeholder (-1) and tiebreak 3 with id 5 gives EnableMergeTiebreak3 false, so
        /// this flag is false as well.
        /// </summary>
        public bool EnableTiebreak3Option => EnableMergeTiebreak3 && SelectedMergeTiebreak3 != null && SelectedMergeTiebreak3.MergeTiebreakId > 0;

        public EnumItemViewModel<MergeOptions> SelectedMergeOption
        {
            get => _selectedMergeOption;
            set => Set(ref _selectedMergeOption, value);
        }

        /// <summary>
        /// Sent to the service as MergeSettings.SessionsToCount.
        /// </summary>
        public int MergeScoresToCount
        {
            get => _mergeScoresToCount;
            set => Set(ref _mergeScoresToCount, value);
        }

        public bool SplitMergeByClass
        {
            get => _splitMergeByClass;
            set => Set(ref _splitMergeByClass, value);
        }

        /// <summary>
        /// The only feedback channel on this screen. OnActivate sets it after an exception, Save
        /// sets it after a failure, and Save clears it at the start.
        /// </summary>
        public string ErrorMessage
        {
            get => _errorMessage;
            set => Set(ref _errorMessage, value);
        }

        /// <summary>
        /// Every collection is created here exactly once, and since the properties are get-only the
        /// view binds to the same instances for the life of the screen. Later loads refill them
        /// with Clear and AddRange.
        /// </summary>
        public ImportSettingsViewModel(ITimingServiceClient timingServiceClient)
        {
            _timingServiceClient = timingServiceClient;

            // The caption shown for this settings page.
            DisplayName = "Import";
            DefaultFormats = new BindableCollection<ImportFormatViewModel>();
            ClassFormatOverrides = new BindableCollection<ClassFormatViewModel>();
            // Rows added later from the view get the current format and class lists here, so a new
            // override row can offer choices without the caller setting them. Only Add actions are
            // handled; Replace or Reset do not assign the lists.
            ClassFormatOverrides.CollectionChanged += (sender, args) =>
            {
                // Clear raises a Reset action, so reloads skip this branch. Rows built in
                // LoadSettings already carry their lists and get them again here from the same
                // fields.
                if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                {
                    if (args.NewItems != null)
                    {
                        foreach (var classFormat in args.NewItems.OfType<ClassFormatViewModel>())
                        {
                            // These are the lists held at the time of the add. A later reload
                            // replaces the fields, but rows added before it keep the older lists.
                            classFormat.Formats = _formats;
                            classFormat.Classes = _classes;
                        }
                    }
                }
            };

            ClassDurationOverrides = new BindableCollection<ClassDurationSettingsViewModel>();
            // New duration override rows only need the class list, since durations are free text.
            ClassDurationOverrides.CollectionChanged += (sender, args) =>
            {
                if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                {
                    if (args.NewItems != null)
                    {
                        foreach (var classDuration in args.NewItems.OfType<ClassDurationSettingsViewModel>())
                        {
                            classDuration.Classes = _classes;
                        }
                    }
                }
            };

            // The points lists start empty and are only filled after a successful load.
            HeatGridPoints = new BindableCollection<PointSchemeInfo>();
            SelectedHeatGridPoints = new BindableCollection<PointSchemeInfo>();
            FinalGridTypes = new BindableCollection<GridTypeInfo>();
            FinalGridTiebreaks = new BindableCollection<GridTiebreakInfo>();
            HeatChampPoints = new BindableCollection<PointSchemeInfo>();
            SelectedHeatChampPoints = new BindableCollection<PointSchemeInfo>();
            CFinalChampPoints = new BindableCollection<PointSchemeInfo>();
            SelectedCFinalChampPoints = new BindableCollection<PointSchemeInfo>();
            BFinalChampPoints = new BindableCollection<PointSchemeInfo>();
            SelectedBFinalChampPoints = new BindableCollection<PointSchemeInfo>();
            AFinalChampPoints = new BindableCollection<PointSchemeInfo>();
            SelectedAFinalChampPoints = new BindableCollection<PointSchemeInfo>();
            // Unlike the other option lists, this one is fixed and filled here instead of coming
            // from the service.
            MultiGroupPracticeTypes = new BindableCollection<string>
            {
                OneGroup,
                TwoGroup,
                OddAndEvenGroup
            };
            // MergeTypes and MergeTiebreaks start empty and are filled from the service response
            // in LoadSettings.
            MergeTypes = new BindableCollection<MergeTypeInfo>();
            MergeTiebreaks = new BindableCollection<MergeTiebreakInfo>();
            // BeforeChampFinal is never offered on this screen, so a saved tiebreak that applies
            // before the champ final finds no match on load and falls back to
            // AbortToNextMergeCriteria.
            TiebreakApplications =
                new BindableCollection<EnumItemViewModel<MergeTiebreakApplication>>(
                    Enum.GetValues(typeof(MergeTiebreakApplication))
                        .Cast<MergeTiebreakApplication>()
                        .Where(x => x != MergeTiebreakApplication.None)
                        .Select(x => new EnumItemViewModel<MergeTiebreakApplication>(x)));
            // Every MergeOptions value is offered. When the stored option matches nothing,
            // LoadSettings falls back to whichever value comes first here.
            MergeOptions =
                new BindableCollection<EnumItemViewModel<MergeOptions>>(
                    Enum.GetValues(typeof(MergeOptions))
                        .Cast<MergeOptions>()
                        .Select(x => new EnumItemViewModel<MergeOptions>(x)));
            // This pair follows the same full-list and selection pattern as the other points
            // pickers.
            MergeChampPoints = new BindableCollection<PointSchemeInfo>();
            SelectedMergeChampPoints = new BindableCollection<PointSchemeInfo>();

            // ClassDefaultTracks rows need both _tracks and _classes, which LoadSettings assigns
            // before filling them.
            DefaultTracks = new BindableCollection<TrackInfo>();
            ClassDefaultTracks = new BindableCollection<ClassTrackSettingsViewModel>();
            // New class track rows get both track and class lists on Add, in the same way as the
            // format overrides.
            ClassDefaultTracks.CollectionChanged += (sender, args) =>
            {
                if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add)
                {
                    if (args.NewItems != null)
                    {
                        foreach (var classDuration in args.NewItems.OfType<ClassTrackSettingsViewModel>())
                        {
                            classDuration.Tracks = _tracks;
                            classDuration.Classes = _classes;
                        }
                    }
                }
            };
        }

        /// <summary>
        /// The base activation runs only after the settings have loaded. Any exception from loading
        /// is shown through ErrorMessage, and the base activation still runs.
        /// </summary>
        protected override async void OnActivate()
        {
            // Because this is async void, the caller does not await it. Both base.OnActivate calls
            // therefore run after the awaited load has finished, which can be after the caller has
            // already returned.
            try
            {
                await LoadSettings();

                base.OnActivate();
            }
            catch (Exception ex)
            {
                // The exception text is prefixed so the user can tell a load failure apart from a
                // save failure.
                ErrorMessage = "Failed to load settings - " + ex.Message;
                base.OnActivate();
            }
        }

        /// <summary>
        /// All fields are filled only when the service reports success; on failure the screen keeps
        /// whatever values it already had.
        /// </summary>
        private async Task LoadSettings()
        {
            // A single call returns the stored defaults together with the classes, tracks,
            // formats, point schemes, grid types, grid tiebreaks, merge types and merge tiebreaks.
            var response = await _timingServiceClient.Import.GetImportDefaults();

            // When Success is false, ErrorMessage is not set either, so a first activation that
            // fails this way shows empty lists with no message.
            if (response.Success)
            {
                // These fields must be set before the collections below are refilled, because the
                // CollectionChanged handlers copy _formats, _classes and _tracks into each added
                // row.
                _classes = response.Classes;
                _tracks = response.Tracks;
                
                // ToList materialises the mapped formats once, so DefaultFormats and every
                // override row share the same view model instances. SelectedFormat lookups and the
                // ComboBox bindings then match by reference.
                _formats = response.Formats.Select(t => new ImportFormatViewModel
                {
                    IsHeats = t.Format == ClassGroupFormatInfo.Heat,
                    TemplateId = t.TemplateId,
                    TemplateName = t.TemplateName
                }).ToList();

                // Most settings below are read from HeatSettings. Formats and tracks come from
                // Defaults itself.
                var hs = response.Defaults.HeatSettings;

                // Scalar properties are assigned through their setters, so bound controls update
                // as each one is set.
                AutoPrintResults = hs.AutoPrintResults;

                // Clearing before adding means repeated activations replace the list instead of
                // appending a second copy.
                DefaultFormats.Clear();
                DefaultFormats.AddRange(_formats);

                // If the stored template id is not in the returned formats, the selection is null;
                // Save reads SelectedDefaultFormat without a null check.
                SelectedDefaultFormat = DefaultFormats.FirstOrDefault(f => f.TemplateId == response.Defaults.DefaultClassFormat.TemplateId);

                // Saved back as HeatSettings.HeatsPerDriver.
                DefaultHeatsPerDriver = hs.HeatsPerDriver;

                // After Clear the Add handler fires for the new rows. They are built with lists
                // and selections already in place, so the handler's reassignment has no further
                // effect.
                ClassFormatOverrides.Clear();
                // Each dictionary entry becomes one row keyed by class code. A class or template
                // missing from the lists leaves that row's selection null.
                ClassFormatOverrides.AddRange(
                    response.Defaults.ClassFormats.Select(
                        x => new ClassFormatViewModel
                        {
                            Classes = _classes,
                            Formats = _formats,
                            SelectedRaceClasse = _classes.FirstOrDefault(c => c.Code == x.Key),
                            SelectedFormat = _formats.FirstOrDefault(f => f.TemplateId == x.Value.TemplateId)
                        }));

                // The default track is chosen from _tracks, the same instances that are in
                // DefaultTracks, so the bound selection matches by reference.
                DefaultTracks.Clear();
                DefaultTracks.AddRange(_tracks);
                // A DefaultTrackId with no matching track leaves SelectedDefaultTrack null, and
                // Save then writes a null DefaultTrackId.
                SelectedDefaultTrack = _tracks.FirstOrDefault(t => t.TrackId == response.Defaults.TrackDefaults.DefaultTrackId);

                // Assigning through the property also raises ShowMultiTrackSettings.
                MultiTrackConfigs = response.Defaults.TrackDefaults.Enabled;

                // Each stored class-to-track entry becomes one row. An unknown class code or track
                // id leaves that part of the row null, and Save then drops the row.
                ClassDefaultTracks.Clear();
                ClassDefaultTracks.AddRange(
                    response.Defaults.TrackDefaults.ClassDefaultTracks.Select(
                        x => new ClassTrackSettingsViewModel
                        {
                            Classes = _classes,
                            SelectedClasse = _classes.FirstOrDefault(c => c.Code == x.Key),
                            Tracks = _tracks,
                            SelectedTrack = _tracks.FirstOrDefault(t => t.TrackId == x.Value)
                        }));
               
                HeatGridPoints.Clear();
                // The same scheme list is loaded into each points picker, and selections are
                // rebuilt from stored ids. Ids not present in response.Points are dropped
                // silently.
                HeatGridPoints.AddRange(response.Points);

                // Selections are rebuilt from scratch on every load, so ids from an earlier load
                // do not carry over.
                SelectedHeatGridPoints.Clear();
                // A null id list from the service means nothing is selected rather than an error.
                if (hs.HeatGridPoints != null)
                {
                    SelectedHeatGridPoints.AddRange(
                        HeatGridPoints.Where(x => hs.HeatGridPoints.Contains(x.PointSchemeId)));
                }
                // Saved under the same name in HeatSettings.
                SplitHeatGridPointsByClass = hs.SplitHeatGridPointsByClass;

                FinalGridTypes.Clear();
                // A synthetic "No finals" entry with id -1 is put at the front so "no finals" can
                // be chosen and saved as -1. An unknown stored grid type falls back to this first
                // entry.
                FinalGridTypes.AddRange(new[] { new GridTypeInfo { GridTypeId = -1, Name = "No finals" } }.Concat(response.GridTypes));
                // Example: a stored value of -1 matches "No finals"; a stored id of 7 that the
                // service did not return also falls back to the first entry, which is again "No
                // finals".
                SelectedFinalGridType = FinalGridTypes.FirstOrDefault(x => x.GridTypeId == hs.FinalsGridType) ?? FinalGridTypes.FirstOrDefault();

                FinalGridTiebreaks.Clear();
                FinalGridTiebreaks.AddRange(response.GridTiebreaks);
                // When the stored tiebreak is not found, the first heat finishing position is used as
                // the default. If that is absent too, the selection stays null, and Save sends -1.
                SelectedFinalGridTiebreak = FinalGridTiebreaks.FirstOrDefault(t => t.TiebreakId == hs.FinalsGridTiebreak) ??
                                            FinalGridTiebreaks.FirstOrDefault(x => x.TiebreakId == Tiebreak.FirstHeatFinishingPosition);

                // The heat championship points follow the same pattern as the grid points: full
                // list, then selection filtered by the stored ids, skipped when the id list is
                // null.
                HeatChampPoints.Clear();
                HeatChampPoints.AddRange(response.Points);
                SelectedHeatChampPoints.Clear();
                if (hs.HeatChampPoints != null)
                {
                    SelectedHeatChampPoints.AddRange(
                        HeatChampPoints.Where(x => hs.HeatChampPoints.Contains(x.PointSchemeId)));
                }
                SplitHeatChampPointsByClass = hs.SplitHeatChampPointsByClass;

                // The C, B and A final points are each loaded the same way, each picker with its
                // own copy of response.Points.
                CFinalChampPoints.Clear();
                CFinalChampPoints.AddRange(response.Points);
                SelectedCFinalChampPoints.Clear();
                if (hs.CFinalChampPoints != null)
                {
                    SelectedCFinalChampPoints.AddRange(
                        CFinalChampPoints.Where(x => hs.CFinalChampPoints.Contains(x.PointSchemeId)));
                }

                BFinalChampPoints.Clear();
                BFinalChampPoints.AddRange(response.Points);
                SelectedBFinalChampPoints.Clear();
                if (hs.BFinalChampPoints != null)
                {
                    SelectedBFinalChampPoints.AddRange(
                        BFinalChampPoints.Where(x => hs.BFinalChampPoints.Contains(x.PointSchemeId)));
                }

                AFinalChampPoints.Clear();
                AFinalChampPoints.AddRange(response.Points);
                SelectedAFinalChampPoints.Clear();
                if (hs.AFinalChampPoints != null)
                {
                    SelectedAFinalChampPoints.AddRange(
                        AFinalChampPoints.Where(x => hs.AFinalChampPoints.Contains(x.PointSchemeId)));
                }
                // The property name differs from the DTO field, SplitFinalChampPointsByClass. Save
                // writes it back to that same field.
                SplitFinalPointsBySubClass = hs.SplitFinalChampPointsByClass;

                // The default durations are copied as strings. The A final is read from
                // FinalDuration, and Save writes it back there.
                PracticeDuration = hs.PracticeDuration;

                HeatDuration = hs.HeatDuration;

                CFinalDuration = hs.CFinalDuration;

                BFinalDuration = hs.BFinalDuration;

                AFinalDuration = hs.FinalDuration;

                // Duration overrides bring back Practice, Heat, B and A final durations per class
                // only. A C final duration has no per-class override on either load or save.
                ClassDurationOverrides.Clear();
                // Each row keeps the class and four duration strings from its entry. An unknown
                // class code gives a null SelectedClasse, so Save skips that row.
                if (hs.ClassOverrides != null)
                {
                    ClassDurationOverrides.AddRange(
                        hs.ClassOverrides.Select(
                            x => new ClassDurationSettingsViewModel
                            {
                                 Classes = _classes,
                                 SelectedClasse = _classes.FirstOrDefault(c => c.Code == x.Key),
                                 PracticeDuration = x.Value.PracticeDuration,
                                 HeatDuration= x.Value.HeatDuration,
                                 BFinalDuration = x.Value.BFinalDuration,
                                 AFinalDuration = x.Value.FinalDuration
                            }));
                }

                // Saved back as GroupPracticeThreshold.
                MultiPracticeThreshold = hs.GroupPracticeThreshold;

                // Only the three fixed group strings can be selected. Any other stored value
                // leaves the selection null, and Save then writes null back.
                SelectedMultiGroupPracticeType =
                    MultiGroupPracticeTypes.FirstOrDefault(x => x == hs.MultiGroupDefault);

                // These thresholds and counts pass through unchanged and are written back by Save
                // under the same names.
                CFinalThreshold = hs.CFinalThreshold;

                BFinalThreshold = hs.BFinalThreshold;

                AFinalAutoQualifiers = hs.AFinalAutoQualifiers;
                BFinalAutoQualifiers = hs.BFinalAutoQualifiers;

                NumberToPromoteFromC = hs.NumberToPromoteFromC;

                NumberToPromoteFromB = hs.NumberToPromoteFromB;

                // Assigning here also raises ShowMergeOptionsPanel.
                OverallResultMerge = hs.CreateResultMerge;

                // A missing merge block is replaced by a default instance, so every merge field
                // below loads with that object's default values instead of failing.
                var mergeSettings = hs.MergeSettings ?? new MergeSettingsInfo();
                // An unknown stored merge type falls back to the first one returned. If the
                // service returns none, the selection is null.
                MergeTypes.Clear();
                MergeTypes.AddRange(response.MergeTypes);
                SelectedMergeType = MergeTypes.FirstOrDefault(x => x.MergeTypeId == mergeSettings.MergeTypeId) ?? MergeTypes.FirstOrDefault();

                // The tiebreak list is rebuilt on each load, including its placeholder, so
                // repeated loads add only one placeholder.
                MergeTiebreaks.Clear();
                // The placeholder with id -1 comes first, so the "?? FirstOrDefault()" fallbacks
                // below select "no tiebreak" whenever a stored tiebreak is null or unknown.
                MergeTiebreaks.Add(new MergeTiebreakInfo { MergeTiebreakId = -1, MergeTiebreakName = "<select tiebreak>" });
                MergeTiebreaks.AddRange(response.MergeTiebreaks);
                // The tiebreaks are assigned in order 1, 2, 3. Each setter re-raises all Enable
                // flags, so the final state is consistent whatever the order.
                SelectedMergeTiebreak = MergeTiebreaks.FirstOrDefault(x => mergeSettings.MergeTiebreak != null && x.MergeTiebreakId == mergeSettings.MergeTiebreak.TiebreakId) ?? MergeTiebreaks.FirstOrDefault();
                // Example: a stored MergeTiebreak2 of null matches nothing, the fallback picks the
                // placeholder (-1), and EnableTiebreak2Option becomes false.
                SelectedMergeTiebreak2 = MergeTiebreaks.FirstOrDefault(x => mergeSettings.MergeTiebreak2 != null && x.MergeTiebreakId == mergeSettings.MergeTiebreak2.TiebreakId) ?? MergeTiebreaks.FirstOrDefault();
                SelectedMergeTiebreak3 = MergeTiebreaks.FirstOrDefault(x => mergeSettings.MergeTiebreak3 != null && x.MergeTiebreakId == mergeSettings.MergeTiebreak3.TiebreakId) ?? MergeTiebreaks.FirstOrDefault();

                // Each application uses the stored ApplyTo only if that tiebreak exists; otherwise
                // it defaults to Both.
                SelectedTiebreakApplication = TiebreakApplications.FirstOrDefault(x => mergeSettings.MergeTiebreak != null && x.Item == mergeSettings.MergeTiebreak.ApplyTo) ??
                                              TiebreakApplications.FirstOrDefault(x => x.Item == MergeTiebreakApplication.Both);
                // The second and third applications use the same rule as the first: the stored
                // ApplyTo when that tiebreak is present, otherwise Both.
                SelectedTiebreak2Application = TiebreakApplications.FirstOrDefault(x => mergeSettings.MergeTiebreak2 != null && x.Item == mergeSettings.MergeTiebreak2.ApplyTo) ??
                                              TiebreakApplications.FirstOrDefault(x => x.Item == MergeTiebreakApplication.Both);
                SelectedTiebreak3Application = TiebreakApplications.FirstOrDefault(x => mergeSettings.MergeTiebreak3 != null && x.Item == mergeSettings.MergeTiebreak3.ApplyTo) ??
                                              TiebreakApplications.FirstOrDefault(x => x.Item == MergeTiebreakApplication.Both);
                
                // The merge points come from mergeSettings, not HeatSettings, but otherwise load
                // like the other pickers.
                MergeChampPoints.Clear();
                MergeChampPoints.AddRange(response.Points);
                SelectedMergeChampPoints.Clear();
                if (mergeSettings.ChampPoints != null)
                {
                    SelectedMergeChampPoints.AddRange(
                        MergeChampPoints.Where(x => mergeSettings.ChampPoints.Contains(x.PointSchemeId)));
                }

                // Falls back to the first enum value listed in MergeOptions when the stored option
                // matches nothing.
                SelectedMergeOption = MergeOptions.FirstOrDefault(x => x.Item == mergeSettings.MergeOption) ??
                                      MergeOptions.FirstOrDefault();
                // The stored SessionsToCount becomes MergeScoresToCount. A default
                // MergeSettingsInfo gives that type's default value.
                MergeScoresToCount = mergeSettings.SessionsToCount;

                // The last field loaded. Save writes it back as MergeSettings.SplitByClass.
                SplitMergeByClass = mergeSettings.SplitByClass;
            }
        }

        /// <summary>
        /// The message is cleared first so an earlier failure does not remain after a later
        /// successful save. Exceptions while building or sending are shown through
        /// ErrorMessage.
        /// </summary>
        public async Task Save()
        {
            ErrorMessage = null;

            try
            {
                // This is the only selection checked before building, and returning here sends
                // nothing to the service.
                if (SelectedDefaultFormat == null)
                {
                    ErrorMessage = "Failed to save settings - no default format selected";
                    return;
                }

                // Duplicates are removed before building the dictionaries, so ToDictionary does
                // not throw on a repeated class code: format and duration rows keep the first row
                // per code, and track rows keep the first track per code through the lookup. Track
                // rows set to the default track are left out. For example, with default track 4
                // and rows for class A on track 4 and class B on track 6, only B is saved. A
                // missing default track gives a null DefaultTrackId.
                var settings = new ImportDefaultInfo
                {
                    DefaultClassFormat = new ImportFormatInfo
                    {
                        Format = SelectedDefaultFormat.IsHeats ? ClassGroupFormatInfo.Heat : ClassGroupFormatInfo.Cast,
                        TemplateId = SelectedDefaultFormat.TemplateId,
                        TemplateName = SelectedDefaultFormat.TemplateName
                    },
                    ClassFormats = ClassFormatOverrides.Where(x => x.SelectedRaceClasse != null && x.SelectedFormat != null).GroupBy(x => x.SelectedRaceClasse.Code).Select(g => g.First()).ToDictionary(x => x.SelectedRaceClasse.Code, x => new ImportFormatInfo
                    {
                        Format = x.SelectedFormat.IsHeats ? ClassGroupFormatInfo.Heat : ClassGroupFormatInfo.Cast,
                        TemplateId = x.SelectedFormat.TemplateId,
                        TemplateName = x.SelectedFormat.TemplateName
                    }),
                    TrackDefaults = new ImportTrackDefaults
                    {
                        Enabled = MultiTrackConfigs,
                        DefaultTrackId = SelectedDefaultTrack?.TrackId,
                        ClassDefaultTracks = ClassDefaultTracks
                            .Where(x => x.SelectedClasse != null &&
                                        x.SelectedTrack != null &&
                                        x.SelectedTrack.TrackId != SelectedDefaultTrack?.TrackId)
                            .ToLookup(x => x.SelectedClasse.Code, x => x.SelectedTrack.TrackId)
                            .ToDictionary(x => x.Key, x => x.FirstOrDefault())
                    },
                    HeatSettings = new HeatSettings
                    {
                        AutoPrintResults = AutoPrintResults,
                        HeatGridPoints =
                            SelectedHeatGridPoints.Where(x => x.PointSchemeId > 0).Select(x => x.PointSchemeId).ToArray(),
                        SplitHeatGridPointsByClass = SplitHeatGridPointsByClass,
                        FinalsGridType = SelectedFinalGridType.GridTypeId,
                        FinalsGridTiebreak = SelectedFinalGridTiebreak?.TiebreakId ?? -1,
                        HeatChampPoints =
                            SelectedHeatChampPoints.Where(x => x.PointSchemeId > 0).Select(x => x.PointSchemeId).ToArray(),
                        SplitHeatChampPointsByClass = SplitHeatChampPointsByClass,
                        CFinalChampPoints =
                            SelectedCFinalChampPoints.Where(x => x.PointSchemeId > 0).Select(x => x.PointSchemeId).ToArray(),
                        BFinalChampPoints =
                            SelectedBFinalChampPoints.Where(x => x.PointSchemeId > 0).Select(x => x.PointSchemeId).ToArray(),
                        AFinalChampPoints =
                            SelectedAFinalChampPoints.Where(x => x.PointSchemeId > 0).Select(x => x.PointSchemeId).ToArray(),
                        SplitFinalChampPointsByClass = SplitFinalPointsBySubClass,
                        PracticeDuration = PracticeDuration,
                        HeatDuration = HeatDuration,
                        CFinalDuration = CFinalDuration,
                        BFinalDuration = BFinalDuration,
                        FinalDuration = AFinalDuration,
                        ClassOverrides = ClassDurationOverrides
                            .Where(x => x.SelectedClasse != null)
                            .GroupBy(x => x.SelectedClasse.Code)
                            .Select(g => g.First())
                            .ToDictionary(x => x.SelectedClasse.Code, x => new DurationSettingsInfo
                            {
                                PracticeDuration = x.PracticeDuration,
                                HeatDuration = x.HeatDuration,
                                BFinalDuration = x.BFinalDuration,
                                FinalDuration = x.AFinalDuration
                            }),
                        GroupPracticeThreshold = MultiPracticeThreshold,
                        MultiGroupDefault = SelectedMultiGroupPracticeType,
                        CFinalThreshold = CFinalThreshold,
                        BFinalThreshold = BFinalThreshold,
                        BFinalAutoQualifiers = BFinalAutoQualifiers,
                        AFinalAutoQualifiers = AFinalAutoQualifiers,
                        NumberToPromoteFromC = NumberToPromoteFromC,
                        NumberToPromoteFromB = NumberToPromoteFromB,

                        CreateResultMerge = OverallResultMerge,
                        HeatsPerDriver = DefaultHeatsPerDriver,
                        MergeSettings = new MergeSettingsInfo
                        {
                            MergeTypeId = SelectedMergeType.MergeTypeId,
                            MergeTiebreak = SelectedMergeTiebreak == null || SelectedMergeTiebreak.MergeTiebreakId <= 0 ? null : new MergeTiebreakSettingInfo
                            {
                                TiebreakId = SelectedMergeTiebreak.MergeTiebreakId,
                                ApplyTo = SelectedTiebreakApplication.Item
                            },
                            MergeTiebreak2 = SelectedMergeTiebreak2 == null || SelectedMergeTiebreak2.MergeTiebreakId <= 0 ? null : new MergeTiebreakSettingInfo
                            {
                                TiebreakId = SelectedMergeTiebreak2.MergeTiebreakId,
                                ApplyTo = SelectedTiebreak2Application.Item
                            },
                            MergeTiebreak3 = SelectedMergeTiebreak3 == null || SelectedMergeTiebreak3.MergeTiebreakId <= 0 ? null : new MergeTiebreakSettingInfo
                            {
                                TiebreakId = SelectedMergeTiebreak3.MergeTiebreakId,
                                ApplyTo = SelectedTiebreak3Application.Item
                            },
                            MergeOption = SelectedMergeOption.Item,
                            MergeOn = MergeGrouping.Driver,
                            SessionsToCount = MergeScoresToCount,
                            ChampPoints =
                                SelectedMergeChampPoints.Where(x => x.PointSchemeId > 0).Select(x => x.PointSchemeId).ToArray(),
                            SplitByClass = SplitMergeByClass
                        }
                    }
                };

                // Point scheme arrays keep only ids above zero, a missing grid tiebreak is sent as
                // -1, any merge tiebreak with an id of zero or less becomes null on its own, and
                // MergeOn is fixed to Driver.
                var response = await _timingServiceClient.Import.SaveImportDefaults(settings);

                // When the service reports failure, its Error text is shown and the screen keeps
                // the values the user entered.
                if (!response.Success)
                {
                    ErrorMessage = "Failed to save settings - " + response.Error;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from building the settings or from the service call end up here with
                // the same prefix as a reported failure.
                ErrorMessage = "Failed to save settings - " + ex.Message;
            }
        }
    }
}
