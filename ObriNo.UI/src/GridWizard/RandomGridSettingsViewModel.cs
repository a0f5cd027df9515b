/*
 * Holds the settings for randomly drawn heat grids (practice, heats, finals and merge rules) for a
 * set of competitor groups, loads them from the timing service client and sends them back to
 * preview or save grids. Initialize must run first: it sets the event id, groups and client that
 * Regenerate, UpdateGrids and PrintHeatGrids use, and it switches on validation. Regenerate and
 * UpdateGrids both turn the bound properties into one settings object in BuildSettings. Each
 * server grid goes through UpdateGridView, which keeps the raw sessions in _grid for saving and
 * printing and fills Grid for display. The IDataErrorInfo indexer records missing values in
 * _errors, and a non-empty Error stops both service calls. Dragging groups in ClassOrder sets the
 * group order that is sent with the settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using GongSolutions.Wpf.DragDrop;
using Enum = System.Enum;

namespace ObriNo.UI.GridWizard
{
    /// <summary>
    /// Besides the bindable settings, it validates through IDataErrorInfo and acts as drag source
    /// and drop target for reordering the groups in ClassOrder.
    /// </summary>
    public class RandomGridSettingsViewModel : NotifyObject, IGridSettingsViewModel, IDataErrorInfo, IDropTarget, IDragSource
    {
        /// <summary>
        /// Maps a property name to the message the indexer last recorded for it through LogError.
        /// The indexer removes a property's entry each time it is asked about that property, so the
        /// map holds only the result of the latest check of each property.
        /// </summary>
        private readonly Dictionary<string, string> _errors = new Dictionary<string, string>();
        /// <summary>
        /// Callback from the owner, awaited by ClearSelections after grids have been saved and
        /// printed.
        /// </summary>
        private readonly Func<Task> _clearClasses;

        public RandomGridSettingsViewModel(Func<Task> clearClasses)
        {
            _clearClasses = clearClasses;
            // While this is false, the indexer reports no errors, so the form shows no validation
            // messages before the first Initialize call.
            _initialized = false;
            Grid = new BindableCollection<RaceGridViewModel>();

            ChampPointSchemes = new BindableCollection<PointSchemeInfo>();
            // Starting entries only; a successful Initialize replaces them with the server's list.
            // The "No Practice" text is compared literally in SelectedPracticeType and in the
            // indexer, so a practice type without a session must use exactly that string.
            PracticeTypes = new BindableCollection<string>
            {
                "No Practice",
                "One Session",
                "Odds / Evens",
                "Before first heat(s)"
            };
            
            HeatGridPoints = new BindableCollection<PointSchemeInfo>();
            SelectedHeatGridPoints = new BindableCollection<PointSchemeInfo>();
            HeatChampPoints = new BindableCollection<PointSchemeInfo>();
            SelectedHeatChampPoints = new BindableCollection<PointSchemeInfo>();
            FinalGridTiebreaks = new BindableCollection<GridTiebreakInfo>();
            // The Id, not the list position, goes to the server as GridType and is matched against
            // the loaded GridType. Id 5 ("Merge result") is the value that ShowMergeSettings,
            // EnableFinalGridTiebreaks and the indexer test for.
            FinalGridTypes = new BindableCollection<SelectionItem>
            {
                new SelectionItem { Id = 1, Name = "Best laptime" },
                new SelectionItem { Id = 6, Name = "2nd Best laptime" },
                new SelectionItem { Id = 2, Name = "Points (high-low)" },
                new SelectionItem { Id = 3, Name = "Points (low-high)" },
                new SelectionItem { Id = 4, Name = "Race finishing order" },
                new SelectionItem { Id = 5, Name = "Merge result" }
            };

            // "Split grids" is compared literally in SelectedClassGroupOption and in
            // UpdateGridView.
            ClassGroupOptions = new BindableCollection<string>
            {
                "Mixed grids",
                "Split grids"
            };

            ClassOrder = new BindableCollection<CompetitorGroupInfo>();
            // Each entry lists the final codes it stands for. SelectedNumberOfFinal adds or
            // removes one FinalInfo per letter found in the chosen string.
            NumberOfFinals = new BindableCollection<string>
            {
                "A",
                "AB",
                "ABC",
                "ABCD"
            };
            Finals = new BindableCollection<FinalInfo>();

            MergeTypes = new BindableCollection<MergeTypeInfo>();
            // One entry per value of the enum, in declaration order. Initialize falls back to
            // index 0 when the saved option is not found.
            MergeOptions = new BindableCollection<EnumItemViewModel<MergeOptions>>(
                Enum.GetValues(typeof(MergeOptions)).Cast<MergeOptions>().Select(x => new EnumItemViewModel<MergeOptions>(x)));

            MergeTiebreaks = new BindableCollection<MergeTiebreakInfo>();
            // None is left out so it cannot be chosen. Initialize defaults each tiebreak
            // application to Both.
            MergeTiebreakApplications = new BindableCollection<EnumItemViewModel<MergeTiebreakApplication>>(
                Enum.GetValues(typeof(MergeTiebreakApplication)).Cast<MergeTiebreakApplication>().Where(x => x != MergeTiebreakApplication.None)
                    .Select(x => new EnumItemViewModel<MergeTiebreakApplication>(x)));
            GridTemplates = new BindableCollection<GridTemplateInfo>();
        }

        public IObservableCollection<RaceGridViewModel> Grid { get; }
        public IObservableCollection<CompetitorGroupInfo> ClassOrder { get; }
        public IObservableCollection<MergeTypeInfo> MergeTypes { get; }
        public IObservableCollection<EnumItemViewModel<MergeOptions>> MergeOptions { get; }
        public IObservableCollection<MergeTiebreakInfo> MergeTiebreaks { get; }
        public IObservableCollection<EnumItemViewModel<MergeTiebreakApplication>> MergeTiebreakApplications { get; }
        public IObservableCollection<GridTemplateInfo> GridTemplates { get; }

        /// <summary>
        /// Its Path is sent as GridTemplatesDirectory; a null selection sends null.
        /// </summary>
        public GridTemplateInfo SelectedGridTemplate
        {
            get => _selectedGridTemplate;
            set => Set(ref _selectedGridTemplate, value);
        }

        public bool ShowClassOrderPanel
        {
            get => _showClassOrderPanel;
            set => Set(ref _showClassOrderPanel, value);
        }

        public string CreateRacesText
        {
            get => _createRacesText;
            set => Set(ref _createRacesText, value);
        }

        public string GroupName
        {
            get => _groupName;
            set => Set(ref _groupName, value);
        }

        public IObservableCollection<string> ClassGroupOptions { get; }

        public string SelectedClassGroupOption
        {
            get => _selectedClassGroupOption;
            set
            {
                Set(ref _selectedClassGroupOption, value);
                // The panel shows only for the split option; the count checked is the number of
                // options in ClassGroupOptions.
                ShowClassOrderPanel = _selectedClassGroupOption == "Split grids" && ClassGroupOptions.Count > 1;
            }
        }

        public bool EnableClassGroupOptions
        {
            get => _enableClassGroupOptions;
            set => Set(ref _enableClassGroupOptions, value);
        }

        public IObservableCollection<PointSchemeInfo> ChampPointSchemes { get; }
        public IObservableCollection<string> PracticeTypes { get; }
        
        public string SelectedPracticeType
        {
            get => _selectedPracticeType;
            set
            {
                Set(ref _selectedPracticeType, value);
                // Any other practice type enables the duration field, and the indexer then
                // requires a duration.
                EnablePracticeDuration = value != "No Practice";
            }
        }

        public SessionDuration PracticeDuration
        {
            get => _practiceDuration;
            set => Set(ref _practiceDuration, value);
        }

        public bool EnablePracticeDuration
        {
            get => _enablePracticeDuration;
            set
            {
                Set(ref _enablePracticeDuration, value);
                // Raising PracticeDuration makes its binding read the value again and ask the
                // indexer again, so the "Please enter practice duration" message appears or clears
                // as the field is enabled or disabled.
                NotifyOfPropertyChange(() => PracticeDuration);
            }
        }

        public int HeatsPerDriver
        {
            get => _heatsPerDriver;
            set => Set(ref _heatsPerDriver, value);
        }

        public int MaxOnGrid
        {
            get => _maxOnGrid;
            set => Set(ref _maxOnGrid, value);
        }

        public SessionDuration HeatsDuration
        {
            get => _heatsDuration;
            set => Set(ref _heatsDuration, value);
        }

        public bool LateEntriesOnBackOfGrid
        {
            get => _lateEntriesOnBackOfGrid;
            set => Set(ref _lateEntriesOnBackOfGrid, value);
        }

        public IObservableCollection<PointSchemeInfo> HeatGridPoints { get; }
        public IObservableCollection<PointSchemeInfo> SelectedHeatGridPoints { get; }
        public IObservableCollection<PointSchemeInfo> HeatChampPoints { get; }
        public IObservableCollection<PointSchemeInfo> SelectedHeatChampPoints { get; }

        public short? HeatChampRound
        {
            get => _heatChampRound;
            set => Set(ref _heatChampRound, value);
        }

        public bool CreateFinals 
        {
            get => _createFinals;
            set 
            {
                Set(ref _createFinals, value);
                // The dependent flags and the three properties that the indexer checks only when
                // finals are created are raised together, so their enabled state and their
                // validation messages follow the checkbox.
                NotifyOfPropertyChange(() => EnableFinalsPanel);
                NotifyOfPropertyChange(() => FinalGridTiebreaks);
                NotifyOfPropertyChange(() => FinalGridTypes);
                NotifyOfPropertyChange(() => FinalsDuration);
                NotifyOfPropertyChange(() => ShowMergeSettings);
                NotifyOfPropertyChange(() => EnableFinalGridTiebreaks);
            }
        }
        /// <summary>
        /// Same value as CreateFinals, exposed under its own name for the finals panel binding.
        /// </summary>
        public bool EnableFinalsPanel => CreateFinals;
        
        
        public IObservableCollection<FinalInfo> Finals { get; }
        public IObservableCollection<GridTiebreakInfo> FinalGridTiebreaks { get; }
        public bool EnableFinalGridTiebreaks 
        {
            // Disabled when finals are off or when the grid type is Merge result (Id 5). With no
            // grid type chosen, null is not 5, so the tiebreak stays enabled.
            get => CreateFinals && SelectedFinalGridType?.Id != 5;
        } 

        public GridTiebreakInfo SelectedFinalGridTiebreak
        {
            get => _selectedFinalGridTiebreak;
            set
            {
                if (Set(ref _selectedFinalGridTiebreak, value))
                {
                    // Raising FinalGridTiebreaks runs the indexer case for it again, so "Please
                    // select final tiebreak" clears once a tiebreak is picked.
                    NotifyOfPropertyChange(() => FinalGridTiebreaks);
                }
            }
        }

        public IObservableCollection<SelectionItem> FinalGridTypes { get; }

        public SelectionItem SelectedFinalGridType
        {
            get => _selectedFinalGridType;
            set
            {
                // The FinalGridTypes and MergeTiebreak1 checks run again only on a real change.
                // The flags and the tiebreak check below are raised on every assignment.
                if(Set(ref _selectedFinalGridType, value))
                {
                    NotifyOfPropertyChange(() => FinalGridTypes);
                    NotifyOfPropertyChange(() => MergeTiebreak1);
                }

                NotifyOfPropertyChange(() => ShowMergeSettings);
                NotifyOfPropertyChange(() => EnableFinalGridTiebreaks);
                NotifyOfPropertyChange(() => FinalGridTiebreaks);
            }
        }

        /// <summary>
        /// Also decides whether BuildSettings sends merge settings. It tests only the grid type,
        /// not CreateFinals.
        /// </summary>
        public bool ShowMergeSettings => SelectedFinalGridType?.Id == 5;

        public MergeTypeInfo SelectedMergeType
        {
            get => _selectedMergeType;
            set
            {
                if (Set(ref _selectedMergeType, value))
                {
                    // Raising the collection's name makes its binding read it again and ask the
                    // indexer again.
                    NotifyOfPropertyChange(() => MergeTypes);
                }
            }
        }

        public EnumItemViewModel<MergeOptions> SelectedMergeOption
        {
            get => _selectedMergeOption;
            set
            {
                if (Set(ref _selectedMergeOption, value))
                {
                    NotifyOfPropertyChange(() => MergeOptions);
                }
            }
        }

        public MergeTiebreakInfo MergeTiebreak1
        {
            get => _mergeTiebreak1;
            set
            {
                if (Set(ref _mergeTiebreak1, value))
                {
                    // Each tiebreak setter raises its matching application property so that the
                    // paired control updates with it.
                    NotifyOfPropertyChange(() => MergeTiebreakApplication1);
                }
            }
        }
        public EnumItemViewModel<MergeTiebreakApplication> MergeTiebreakApplication1
        {
            get => _mergeTiebreakApplication1;
            set => Set(ref _mergeTiebreakApplication1, value);
        }

        public MergeTiebreakInfo MergeTiebreak2
        {
            get => _mergeTiebreak2;
            set
            {
                if (Set(ref _mergeTiebreak2, value))
                {
                    NotifyOfPropertyChange(() => MergeTiebreakApplication2);
                }
            }
        }
        public EnumItemViewModel<MergeTiebreakApplication> MergeTiebreakApplication2
        {
            get => _mergeTiebreakApplication2;
            set => Set(ref _mergeTiebreakApplication2, value);
        }

        public MergeTiebreakInfo MergeTiebreak3
        {
            get => _mergeTiebreak3;
            set
            {
                if (Set(ref _mergeTiebreak3, value))
                {
                    NotifyOfPropertyChange(() => MergeTiebreakApplication3);
                }
            }
        }
        public EnumItemViewModel<MergeTiebreakApplication> MergeTiebreakApplication3
        {
            get => _mergeTiebreakApplication3;
            set => Set(ref _mergeTiebreakApplication3, value);
        }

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

        public IObservableCollection<string> NumberOfFinals { get; }
        /// <summary>
        /// Syncs Finals with the letters in the chosen string: a missing final is appended with
        /// zero qualifiers and promotions, and a final whose letter is absent is removed. For
        /// example, going from "ABC" to "AB" keeps A and B and removes C. Going from "A" to "ABCD"
        /// appends B, C and D in that order. Final A is only ever added here, because every option
        /// contains "A". A null value removes every final.
        /// </summary>
        public string SelectedNumberOfFinal
        {
            get => _selectedNumberOfFinal;
            set
            {
                Set(ref _selectedNumberOfFinal, value);
                if (value == null)
                {
                    Finals.Clear();
                    return;
                }
                
                if (value.Contains("A"))
                {
                    if (!Finals.Any(x=>x.FinalCode == "A"))
                    {
                        // New finals get the point schemes stored by Initialize, so they should be
                        // created only after it has loaded them.
                        var finalA = new FinalInfo(_pointsSchemes)
                        {
                            FinalCode = "A",
                            FinalName = "A",
                            NumberOfAutoQualifiers = 0,
                            NumberToPromote = 0
                        };
                        
                        Finals.Add(finalA);
                    }
                }
                
                var finalBToRemove = Finals.FirstOrDefault(x=>x.FinalCode == "B");
                
                if (value.Contains("B"))
                {
                    if (finalBToRemove == null)
                    {
                        var finalB = new FinalInfo(_pointsSchemes)
                        {
                            FinalCode = "B",
                            FinalName = "B",
                            NumberOfAutoQualifiers = 0,
                            NumberToPromote = 0
                        };
                        
                        Finals.Add(finalB);
                    }
                }
                else if (finalBToRemove != null)
                {
                    Finals.Remove(finalBToRemove);
                }
                
                var finalCToRemove = Finals.FirstOrDefault(x=>x.FinalCode == "C");
                if (value.Contains("C"))
                {
                    if (finalCToRemove == null)
                    {
                        Finals.Add(new FinalInfo(_pointsSchemes)
                        {
                            FinalCode = "C",
                            FinalName = "C",
                            NumberOfAutoQualifiers = 0,
                            NumberToPromote = 0
                        });
                    }
                }
                else if (finalCToRemove != null)
                {
                    Finals.Remove(finalCToRemove);
                }
                
                var finalDToRemove = Finals.FirstOrDefault(x=>x.FinalCode == "D");
                if (value.Contains("D"))
                {
                    if (finalDToRemove == null)
                    {
                        Finals.Add(new FinalInfo(_pointsSchemes)
                        {
                            FinalCode = "D",
                            FinalName = "D",
                            NumberOfAutoQualifiers = 0,
                            NumberToPromote = 0
                        });
                    }
                }
                else if (finalDToRemove != null)
                {
                    Finals.Remove(finalDToRemove);
                }

            }
        }

        public SessionDuration FinalsDuration
        {
            get => _finalsDuration;
            set => Set(ref _finalsDuration, value);
        }
        /// <summary>
        /// The text box binds to a string that is stored as short?. Text that short.TryParse
        /// rejects is stored as null and is shown as an empty string: for example "abc", "" and
        /// "40000", which is out of range. The text "7" is stored as 7.
        /// </summary>
        public string ChampRound
        {
            get => _champRound?.ToString() ?? string.Empty;
            set
            {
                var round = short.TryParse(value, out var result) ? (short?)result : null;
                Set(ref _champRound, round);
            }
        }

        /// <summary>
        /// Returns an empty sequence. The preview shown in Grid is built by UpdateGridView from the
        /// server's grids.
        /// </summary>
        public IEnumerable<RaceGridViewModel> GenerateGrid()
        {
            return Enumerable.Empty<RaceGridViewModel>();
        }

        /// <summary>
        /// Event, groups, client and print flyout stay empty until Initialize sets them, and every
        /// service call below uses them.
        /// </summary>
        private int _eventId;
        private CompetitorGroupInfo[] _groups;
        private bool _initialized;
        private PointSchemeInfo[] _pointsSchemes;
        private SessionDuration _practiceDuration;
        private int _heatsPerDriver;
        private int _maxOnGrid;
        private SessionDuration _heatsDuration;
        private ITimingServiceClient _timingServiceClient;
        private IPrintOptionsFlyoutViewModel _printOptionsFlyoutViewModel;
        private GridTiebreakInfo _selectedFinalGridTiebreak;
        private string _selectedPracticeType;
        private SessionDuration _finalsDuration;
        private SelectionItem _selectedFinalGridType;
        private string _selectedNumberOfFinal;
        private short? _champRound;
        /// <summary>
        /// Settings from the last successful load. Only Initialize reads it; BuildSettings makes a
        /// new object from the bound properties.
        /// </summary>
        private RandomHeatGridSettings _settings;
        private string _gridError;
        private string _groupName;
        private string _selectedClassGroupOption;
        private bool _enableClassGroupOptions;
        private string _createRacesText;
        /// <summary>
        /// Raw sessions from the last grid the server returned. BuildHeatGridInfo builds the saved
        /// and printed grids from this, not from the display rows in Grid.
        /// </summary>
        private SessionGridInfo[] _grid;
        private bool _showProcessingOverlay;
        private bool _updatingGrids;
        private bool _createFinals;
        private bool _showClassOrderPanel;
        private bool _enablePracticeDuration;
        private MergeTypeInfo _selectedMergeType;
        private EnumItemViewModel<MergeOptions> _selectedMergeOption;
        private MergeTiebreakInfo _mergeTiebreak1;
        private EnumItemViewModel<MergeTiebreakApplication> _mergeTiebreakApplication1;
        private MergeTiebreakInfo _mergeTiebreak2;
        private EnumItemViewModel<MergeTiebreakApplication> _mergeTiebreakApplication2;
        private MergeTiebreakInfo _mergeTiebreak3;
        private EnumItemViewModel<MergeTiebreakApplication> _mergeTiebreakApplication3;
        private int _mergeScoresToCount;
        private bool _splitMergeByClass;
        private GridTemplateInfo _selectedGridTemplate;
        private bool _lateEntriesOnBackOfGrid;
        private short? _heatChampRound;

        /// <summary>
        /// Loads the saved settings and the current grid for the groups, then copies them into the
        /// bound properties. Merge types and merge tiebreaks are fetched last, in two more calls.
        /// It can be called again for another selection of groups. Some lists, such as the grid
        /// tiebreaks and, in some cases, the heat point schemes, keep what an earlier call loaded.
        /// </summary>
        public async Task Initialize(int eventId, 
            CompetitorGroupInfo[] groups, 
            ITimingServiceClient timingServiceClient, 
            IPrintOptionsFlyoutViewModel printOptionsFlyoutViewModel)
        {
            // Set before any await, so validation is active even when the load below fails.
            _initialized = true;
            
            try
            {
                _eventId = eventId;
                _groups = groups;
                _timingServiceClient = timingServiceClient;
                _printOptionsFlyoutViewModel = printOptionsFlyoutViewModel;
                ShowProcessingOverlay = false;
                
                // If the call fails, its error is shown and the preview of the groups picked before
                // is dropped, so it cannot be saved for these. An exception is shown by the catch.
                var gridSettingsResult = await _timingServiceClient.GetHeatGridSettings(_eventId, groups);
                if (gridSettingsResult.Success)
                {
                    Grid.Clear();
                    _settings = gridSettingsResult.Settings;
                    // A selection with no competitors sets the error message, but loading goes on.
                    GridError = _settings.NumberOfCompetitors == 0 ? "No competitors in selected classes" :  null;
                    CreateRacesText = _settings.CreateRacesText;
                    GroupName = _settings.GroupName;
                    // Must be set before UpdateGridView, which reads it to decide whether to put
                    // separator rows between classes.
                    SelectedClassGroupOption = _settings.SplitOrMixedSelection;
                    EnableClassGroupOptions = _groups.Length > 1;

                    GridTemplates.Clear();
                    GridTemplates.AddRange(gridSettingsResult.GridTemplates);
                    // If the server names no template directory, the first template is selected.
                    // Otherwise the template with that path is selected, or none if no path
                    // matches.
                    SelectedGridTemplate =
                        GridTemplates.FirstOrDefault(t => string.IsNullOrWhiteSpace(gridSettingsResult.SelectedGridTemplateDir) || t.Path == gridSettingsResult.SelectedGridTemplateDir);
                    
                    // Stored before any FinalInfo is built below, because each final takes the
                    // scheme list in its constructor.
                    _pointsSchemes = _settings.PointSchemes;
                    HeatChampPoints.Clear();
                    HeatChampPoints.AddRange(_settings.PointSchemes);
                    HeatChampRound = _settings.HeatChampRound;

                    PracticeTypes.Clear();
                    PracticeTypes.AddRange(_settings.PracticeTypes);
                    // Set after the list is replaced so that the saved type can be matched. The
                    // setter also decides whether the practice duration is enabled.
                    SelectedPracticeType = _settings.PracticeType;
                    
                    if (SessionDuration.TryParse(_settings.PracticeDuration, out var result))
                    {
                        PracticeDuration = result;
                    }
                    else
                    {
                        // A saved duration that does not parse keeps the current value, but
                        // raising the property still makes the binding ask the indexer again.
                        NotifyOfPropertyChange(() => PracticeDuration);
                    }
                    
                    HeatsPerDriver = _settings.HeatsPerDriver;
                    MaxOnGrid = _settings.MaxOnGrid;
                    LateEntriesOnBackOfGrid = _settings.LateEntriesOnBackOfGrid;
                    
                    if (SessionDuration.TryParse(_settings.HeatDuration, out result))
                    {
                        HeatsDuration = result;
                    }
                    else
                    {
                        NotifyOfPropertyChange(() => HeatsDuration);
                    }
                    
                    // The list is refilled on the first load, when it is empty, or when the server
                    // has saved ids. If it is already filled and the saved id array is empty, the
                    // previous list and selection are kept. For example, a second call whose
                    // settings have no heat grid points leaves the earlier selection in place.
                    if (HeatGridPoints.Count == 0 || _settings.HeatGridPoints.Length > 0)
                    {
                        HeatGridPoints.Clear();
                        HeatGridPoints.AddRange(_settings.PointSchemes);
                        SelectedHeatGridPoints.Clear();
                        // A scheme is selected when its id appears among the saved ids; saved ids
                        // with no matching scheme are ignored.
                        SelectedHeatGridPoints.AddRange(HeatGridPoints.Where(x => _settings.HeatGridPoints.Any(p => p == x.PointSchemeId)));
                    }
                    if (HeatChampPoints.Count == 0 || _settings.HeatChampPoints.Length > 0)
                    {
                        HeatChampPoints.Clear();
                        HeatChampPoints.AddRange(_settings.PointSchemes);
                        SelectedHeatChampPoints.Clear();
                        SelectedHeatChampPoints.AddRange(HeatChampPoints.Where(x => _settings.HeatChampPoints.Any(p => p == x.PointSchemeId)));
                    }
                    
                    // Must come before the next step, which picks the number of finals from this
                    // flag.
                    CreateFinals = _settings.CreateFinals;
                    
                    // Uses the entry at index count minus one. Two saved finals skip 1 and give
                    // "AB"; zero saved finals give Max(0, -1) = 0 and "A". Five saved finals skip
                    // 4, which gives null, so the setter empties Finals. With finals off, "A" is
                    // chosen.
                    SelectedNumberOfFinal = CreateFinals
                        ? NumberOfFinals.Skip(Math.Max(0, _settings.FinalsSettings.Length - 1)).FirstOrDefault() 
                        : NumberOfFinals.FirstOrDefault();
                    
                    // Replaces the blank finals that the setter just built with the saved ones,
                    // which carry their names, qualifier counts and champ point schemes.
                    Finals.Clear();
                    Finals.AddRange(_settings.FinalsSettings.Select(f =>
                    {
                        var final = new FinalInfo(_pointsSchemes)
                        {
                            FinalCode = f.FinalCode,
                            FinalName = f.FinalName,
                            NumberOfAutoQualifiers = f.NumberOfAutoQualifiers,
                            NumberToPromote = f.NumberToPromote
                        };
                        final.SetSelectedChampPointSchemes(f.ChampPoints);
                        return final;
                    }));
                    
                    // Tiebreaks are loaded only on the first successful call; later calls reuse
                    // the list.
                    if (!FinalGridTiebreaks.Any())
                    {
                        FinalGridTiebreaks.AddRange(_settings.GridTiebreaks);
                    }

                    // If the saved tiebreak id is not found, the previous selection is kept.
                    var gridTiebreak = FinalGridTiebreaks.FirstOrDefault(x => x.TiebreakId == _settings.Tiebreak);
                    if (gridTiebreak != null)
                    {
                        SelectedFinalGridTiebreak = gridTiebreak;
                    }

                    // Unlike the practice and heat durations, a final duration that does not parse
                    // is left unchanged without raising a change.
                    if (SessionDuration.TryParse(_settings.FinalDuration, out result))
                    {
                        FinalsDuration = result;
                    }
                    
                    var gridTypes = FinalGridTypes.FirstOrDefault(x => x.Id == _settings.GridType);
                    if (gridTypes != null)
                    {
                        SelectedFinalGridType = gridTypes;
                    } 
                    
                    if(_settings.RoundNumber.HasValue)
                    {
                        // The backing field is written directly because the public ChampRound
                        // property takes text. The raised change then refreshes the text box.
                        _champRound = _settings.RoundNumber;
                        NotifyOfPropertyChange(() => ChampRound);
                    }



                    UpdateGridView(gridSettingsResult.Grid);

                    ClassOrder.Clear();
                    // Resets the class order to the order of the groups passed in, which drops any
                    // earlier drag reordering.
                    ClassOrder.AddRange(groups);

                    // By this point the grid is already shown. A failure here or in the tiebreak
                    // call only sets the error message and returns, which leaves the merge
                    // selections as they were.
                    var mergeTypes = await _timingServiceClient.GetMergeTypes();
                    if (!mergeTypes.Success)
                    {
                        GridError = mergeTypes.Error;
                        return;
                    }
                    MergeTypes.Clear();
                    MergeTypes.AddRange(mergeTypes.MergeTypes);
                    // Without saved merge settings the compared id is null, nothing matches, and
                    // the first merge type is used.
                    SelectedMergeType = MergeTypes.FirstOrDefault(t => t.MergeTypeId == _settings.MergeSettings?.MergeTypeId) ?? MergeTypes.FirstOrDefault();
                    
                    SelectedMergeOption = MergeOptions.FirstOrDefault(t => t.Item == _settings.MergeSettings?.MergeOption) ?? MergeOptions[0];
                    
                    var mergeTiebreaks = await _timingServiceClient.GetMergeTiebreaks();
                    if (!mergeTiebreaks.Success)
                    {
                        GridError = mergeTiebreaks.Error;
                        return;
                    }
                    MergeTiebreaks.Clear();
                    // The placeholder is put first so that MergeTiebreaks[0], the fallback below,
                    // is the "<select tiebreak>" entry rather than a real tiebreak.
                    MergeTiebreaks.AddRange(new [] {new MergeTiebreakInfo
                    {
                        MergeTiebreakName = "<select tiebreak>"
                        }}.Concat(mergeTiebreaks.MergeTiebreaks));
                    
                    MergeTiebreak1 = 
                        MergeTiebreaks.FirstOrDefault(mt=>mt.MergeTiebreakId == _settings.MergeSettings?.MergeTiebreak1Id) ?? MergeTiebreaks[0];
                    // An application that is not saved, or not in the list, falls back to Both.
                    MergeTiebreakApplication1 = MergeTiebreakApplications.FirstOrDefault(mt =>
                        mt.Item == _settings.MergeSettings?.MergeApplication1)
                   ?? MergeTiebreakApplications.FirstOrDefault(x=>x.Item == MergeTiebreakApplication.Both);

                    MergeTiebreak2 = MergeTiebreaks.FirstOrDefault(mt=> mt.MergeTiebreakId == _settings.MergeSettings?.MergeTiebreak2Id) ?? MergeTiebreaks[0];
                    MergeTiebreakApplication2 = MergeTiebreakApplications.FirstOrDefault(mt =>
                                                    mt.Item == _settings.MergeSettings?.MergeApplication2)
                                                ?? MergeTiebreakApplications.FirstOrDefault(x=>x.Item == MergeTiebreakApplication.Both);

                    MergeTiebreak3 = MergeTiebreaks.FirstOrDefault(mt=> mt.MergeTiebreakId == _settings.MergeSettings?.MergeTiebreak3Id) ?? MergeTiebreaks[0];
                    MergeTiebreakApplication3 = MergeTiebreakApplications.FirstOrDefault(mt =>
                                                    mt.Item == _settings.MergeSettings?.MergeApplication3)
                                                ?? MergeTiebreakApplications.FirstOrDefault(x=>x.Item == MergeTiebreakApplication.Both);
                    // Scores to count is 0 when there are no saved merge settings.
                    MergeScoresToCount = _settings.MergeSettings?.ScoresToCount ?? 0;

                    NotifyOfPropertyChange(() => CanUpdateGrids);

                }
                else
                {
                    // On a failed load, the old preview is removed so that it cannot be saved for
                    // the new groups.
                    Grid.Clear();
                    NotifyOfPropertyChange(() => CanUpdateGrids);
                    GridError = gridSettingsResult.Error;
                }
                
            }
            catch (Exception ex)
            {
                // Any exception from the service calls ends up here as the message. Properties
                // already assigned before the failure keep their new values.
                GridError = ex.Message;
            }
        }

        /// <summary>
        /// Set true around service calls in Regenerate and UpdateGrids, and reset to false in their
        /// finally blocks.
        /// </summary>
        public bool ShowProcessingOverlay
        {
            get => _showProcessingOverlay;
            set => Set(ref _showProcessingOverlay, value);
        }

        public bool UpdatingGrids
        {
            get => _updatingGrids;
            set => Set(ref _updatingGrids, value);
        }

        /// <summary>
        /// Asks the server for a new random draw using the current settings and shows it. It stops
        /// without a message when Error is not empty, so a missing required value blocks it.
        /// </summary>
        public async Task Regenerate()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(Error))
                {
                    return;
                }
                GridError = null;
                ShowProcessingOverlay = true;
                UpdatingGrids = true;
                var generateResult = await _timingServiceClient.GenerateRandomHeatGrids(
                    _eventId, _groups, BuildSettings());

                if (generateResult.Success)
                {
                    // Only the preview changes; nothing is saved until UpdateGrids.
                    UpdateGridView(generateResult.SessionGrids);
                }
                else
                {
                    GridError = generateResult.Error;
                }
            }
            catch (Exception ex)
            {
                GridError = ex.Message;
            }
            finally 
            {
                // Runs on success, failure and exception alike, so the overlay cannot stay up.
                ShowProcessingOverlay = false;
                UpdatingGrids = false;
            }
        }

        /// <summary>
        /// True once the preview holds at least one race. Initialize and UpdateGridView raise its
        /// change.
        /// </summary>
        public bool CanUpdateGrids
        {
            get { return Grid.Count > 0; }
        }

        /// <summary>
        /// Saves the current preview with the current settings, then shows the print flyout, then
        /// clears the selections. The grids sent are built from _grid, so whatever Regenerate or
        /// Initialize showed last is what gets saved.
        /// </summary>
        public async Task UpdateGrids()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(Error))
                {
                    return;
                }
                GridError = null;
                ShowProcessingOverlay = true;
                UpdatingGrids = true;
                var heatGridInfo = BuildHeatGridInfo().ToArray();

                var createResult = await _timingServiceClient.CreateOrUpdateHeatGrids(_eventId, _groups, BuildSettings(), heatGridInfo);
                
                if (createResult.Success)
                {
                    // PrintHeatGrids catches its own exceptions, so ClearSelections still runs
                    // after a failed print.
                    await PrintHeatGrids();
                    await ClearSelections();
                }
                else
                {
                    // The prefix tells a save failure apart from a load or preview failure, since
                    // all of them share GridError.
                    GridError = "Error updating grids. " + createResult.Error;
                }
            }
            catch (Exception ex)
            {
                GridError = "Error updating grids. " + ex.Message;
            }
            finally
            {
                ShowProcessingOverlay = false;
                UpdatingGrids = false;
            }
        }

        /// <summary>
        /// Clears the display rows, then lets the owner clear its class selection. _grid keeps the
        /// last sessions.
        /// </summary>
        private async Task ClearSelections()
        {
            Grid.Clear();
            await _clearClasses();
        }
        
        /// <summary>
        /// Requires UpdateGridView to have set _grid, because Select on a null source throws. The
        /// result is lazy, so callers call ToArray. Each qualification keeps only its position and
        /// competitor ids.
        /// </summary>
        private IEnumerable<HeatGridInfo> BuildHeatGridInfo()
        {
            return _grid.Select(g => new HeatGridInfo
            {
                SessionId = g.SessionId,
                SessionName = g.SessionName,
                TrackName = g.TrackName,
                SessionTypeId = g.SessionTypeId,
                GridTypeId = g.GridTypeId,
                Duration = g.Duration,
                HeatPointsSchemeIds = g.HeatPointsSchemeIds,
                ChampPointsSchemeIds = g.ChampPointsSchemeIds,
                MaxInRace = g.MaxInRace,
                NumberOfQualifiers = g.NumberOfQualifiers,
                Qualifications = g.Qualifications.Select(q => new HeatQualificationInfo
                {
                    Position = q.Position,
                    RaceCompetitorId = q.RaceCompetitorId,
                    EventCompetitorId = q.EventCompetitorId,
                }).ToArray()
            });
        }

        /// <summary>
        /// Opens the print options flyout with a callback that builds the grids again when a print
        /// is asked for. The callback takes the race class of the first group, so at least one
        /// group is required. Any exception reaching this method is discarded.
        /// </summary>
        public async Task PrintHeatGrids()
        {
            try
            {
                await _printOptionsFlyoutViewModel.Show("Heat Grids", ReportTypeInfo.Grid, true, null, async (pdf, copies) =>
                {
                    var heatGridInfo = BuildHeatGridInfo().ToArray();
                    return await _timingServiceClient.Reports.PrintHeatGrids(_eventId, _groups.First().RaceClass.RaceClassId, heatGridInfo, pdf, copies, true, true);
                });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Stores the server sessions and rebuilds the display. Qualifications are sorted by
        /// position. With split grids, an empty row goes in wherever the class code changes from
        /// the previous driver: classes X, X, Y give X, X, blank, Y. The first driver never gets a
        /// blank row before it. Blank rows exist only in Grid, not in _grid, so they never reach
        /// the saved or printed grids.
        /// </summary>
        private void UpdateGridView(SessionGridInfo[] grid)
        {
            _grid = grid;
            Grid.Clear();
            foreach (var race in grid)
            {
                var raceGrid = new RaceGridViewModel{RaceName = race.SessionName};
                string classCode = null;
                
                foreach (var qual in race.Qualifications.OrderBy(q => q.Position))
                {
                    if (SelectedClassGroupOption == "Split grids" && classCode != null && classCode != qual.CompetitorClassCode)
                    {
                        raceGrid.Grid.Add(new QualificationViewModel(new QualificationInfo()));
                    }
                    
                    raceGrid.Grid.Add(new QualificationViewModel(qual));

                    classCode = qual.CompetitorClassCode;
                }
                
                Grid.Add(raceGrid);
            }
            NotifyOfPropertyChange(() => CanUpdateGrids);
        }

        /// <summary>
        /// One shared message for load, preview and save failures. Each failure overwrites it, and
        /// Regenerate and UpdateGrids clear it before their call.
        /// </summary>
        public string GridError
        {
            get => _gridError;
            set => Set(ref _gridError, value);
        }

        /// <summary>
        /// Builds the settings sent to the server. HeatsDuration must be set. When finals are
        /// created, FinalsDuration and SelectedFinalGridType must be set too; when merge settings
        /// show, SelectedMergeType and SelectedMergeOption must be set, since those are read
        /// without null checks.
        /// </summary>
        private RandomHeatGridSettings BuildSettings()
        {
            var settings = new RandomHeatGridSettings
            {
                GroupName = GroupName,
                SplitOrMixedSelection =  SelectedClassGroupOption,
                PracticeType = SelectedPracticeType,
                PracticeDuration = PracticeDuration?.EditValue,
                LateEntriesOnBackOfGrid = LateEntriesOnBackOfGrid,
                HeatsPerDriver = HeatsPerDriver,
                MaxOnGrid = MaxOnGrid,
                HeatDuration = HeatsDuration.EditValue,
                HeatGridPoints = SelectedHeatGridPoints.Select(x => x.PointSchemeId).ToArray(),
                HeatChampPoints = SelectedHeatChampPoints.Select(x => x.PointSchemeId).ToArray(),
                HeatChampRound = HeatChampRound,
                GroupOrder = ClassOrder.Select(x=>x.Id).ToArray()
            };
            if (CreateFinals)
            {
                // The final fields are filled only when finals are created; otherwise only an
                // empty finals array is sent for them.
                settings.FinalDuration = FinalsDuration.EditValue;
                settings.GridType = SelectedFinalGridType.Id;
                // With no tiebreak selected, 0 is sent.
                settings.Tiebreak =  SelectedFinalGridTiebreak?.TiebreakId ?? 0;
                settings.RoundNumber = _champRound;
                settings.FinalsSettings = Finals.Select(f => new RandomHeatGridFinal
                {
                    FinalCode = f.FinalCode,
                    FinalName = f.FinalName,
                    NumberOfAutoQualifiers = f.NumberOfAutoQualifiers,
                    NumberToPromote = f.NumberToPromote,
                    ChampPoints = f.SelectedChampPointsSchemes.Select(x => x.PointSchemeId).ToArray()
                }).ToArray();
            }
            else
            {
                // An empty array rather than null tells the server there are no finals.
                settings.FinalsSettings = new RandomHeatGridFinal[0];
            }

            // Merge settings go only with the Merge result grid type (Id 5). Otherwise
            // MergeSettings keeps its default.
            if (ShowMergeSettings)
            {
                settings.MergeSettings = new RandomHeatGridMergeSettings
                {
                    MergeTypeId = SelectedMergeType.MergeTypeId,
                    MergeOption = SelectedMergeOption.Item,
                    MergeTiebreak1Id = MergeTiebreak1?.MergeTiebreakId ?? 0,
                    MergeApplication1 = MergeTiebreakApplication1?.Item ?? MergeTiebreakApplication.Both,
                    MergeTiebreak2Id = MergeTiebreak2?.MergeTiebreakId ?? 0,
                    MergeApplication2 = MergeTiebreakApplication2?.Item ?? MergeTiebreakApplication.Both,
                    MergeTiebreak3Id = MergeTiebreak3?.MergeTiebreakId ?? 0,
                    MergeApplication3 = MergeTiebreakApplication3?.Item ?? MergeTiebreakApplication.Both,
                    ScoresToCount = MergeScoresToCount,
                    SplitByClass = SplitMergeByClass
                };
            }

            settings.GridTemplatesDirectory = SelectedGridTemplate?.Path;

            return settings;
        }

        /// <summary>
        /// Records the message under the property name, where Error can see it, and returns it so
        /// the caller can pass it back to the binding.
        /// </summary>
        private string LogError(string columnName, string errorText)
        {
            _errors[columnName] = errorText;
            return errorText;
        }

        /// <summary>
        /// Validates one bound property each time a binding asks. The old entry is removed first,
        /// so a property that now passes drops its message: once a heat duration is entered, the
        /// entry goes away and null comes back. Properties without a case always pass.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                _errors.Remove(columnName);
                
                if (!_initialized)
                {
                    return null;
                }
                
                switch (columnName)
                {
                    case nameof(PracticeDuration):
                        // With "No Practice" the duration is not checked, which matches the
                        // disabled field.
                        if (SelectedPracticeType != "No Practice")
                        {
                            if(PracticeDuration == null || !PracticeDuration.HasValue)
                            {
                                return LogError(columnName,"Please enter practice duration"); 
                            }
                            return PracticeDuration.IsValid ? null : "Practice duration is not valid";
                        }
                        break;
                    case nameof(HeatsDuration):
                        // The heat duration is always required because heats are always generated.
                        if (HeatsDuration == null || !HeatsDuration.HasValue)
                        {
                            return LogError(columnName,"Please enter heat duration"); 
                        }
                        return HeatsDuration.IsValid ? null : "Heat duration is not valid";
                    case nameof(FinalsDuration):
                        if (CreateFinals)
                        {
                            if (FinalsDuration == null || !FinalsDuration.HasValue)
                            {
                                return LogError(columnName,"Please enter final duration"); 
                            }
                            return FinalsDuration.IsValid ? null : "Final duration is not valid";
                        }
                        break;
                    
                    case nameof(FinalGridTiebreaks):
                        // The final tiebreak is required only when finals are created and the grid
                        // type is not Merge result. A missing grid type still needs a tiebreak,
                        // because null is not 5.
                        if (CreateFinals && SelectedFinalGridType?.Id != 5 && SelectedFinalGridTiebreak == null)
                        {
                            return LogError(columnName,"Please select final tiebreak");
                        }
                        break;
                    
                    case nameof(FinalGridTypes):
                        if (CreateFinals && SelectedFinalGridType == null)
                        {
                            return LogError(columnName,"Please select final grid type");
                        }
                        break;
                    
                    case nameof(MergeTiebreak1):
                        // Only the first merge tiebreak is required, and only for merged finals.
                        // Null or an id below 1 fails; the second and third tiebreaks are
                        // optional.
                        if (CreateFinals && SelectedFinalGridType?.Id == 5 && (MergeTiebreak1 == null || MergeTiebreak1.MergeTiebreakId < 1))
                        {
                            return LogError(columnName,"Please select merge tiebreak");
                        }
                        break;
                }

                return null;
            }
        }

        /// <summary>
        /// All recorded messages joined with ", ", or an empty string when there are none.
        /// Regenerate and UpdateGrids test this, so only properties whose bindings have been
        /// validated can block them.
        /// </summary>
        public string Error
        {
            get { return string.Join(", ", _errors.Select(x => x.Value)); }
        }

        /// <summary>
        /// A move with a highlight is offered only when a group is dragged over another group. For
        /// any other data or target, nothing is set here.
        /// </summary>
        public void DragOver(IDropInfo dropInfo)
        {
            if (!(dropInfo.TargetItem is CompetitorGroupInfo)) return;
            if (dropInfo.Data is CompetitorGroupInfo)
            {
                dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                dropInfo.Effects = System.Windows.DragDropEffects.Move;
            }
        }

        /// <summary>
        /// Moves a dragged group within ClassOrder, which becomes GroupOrder in BuildSettings.
        /// </summary>
        public void Drop(IDropInfo dropInfo)
        {
            if (!(dropInfo.TargetItem is CompetitorGroupInfo)) return;

            if (dropInfo.Data is CompetitorGroupInfo competitorClass)
            {
                // The insert index counts the list with the item still in it, so it is taken down
                // by one when the item sat above it. An index past the end appends.
                var insertIndex = dropInfo.InsertIndex - (ClassOrder.IndexOf(competitorClass) < dropInfo.InsertIndex ? 1 : 0);
                // Example: with [X, Y, Z], dragging X (index 0) to insert index 2 gives 1;
                // removing X leaves [Y, Z], and X goes in at 1, giving [Y, X, Z]. Dragging Z
                // (index 2) to insert index 0 leaves 0 and gives [Z, X, Y].
                ClassOrder.Remove(competitorClass);
                if (insertIndex >= ClassOrder.Count)
                {
                    ClassOrder.Add(competitorClass);
                }
                else
                {
                    ClassOrder.Insert(insertIndex, competitorClass);
                }
            }
        }

        /// <summary>
        /// Starting the drag is left to the library's default handler.
        /// </summary>
        public void StartDrag(IDragInfo dragInfo)
        {
            GongSolutions.Wpf.DragDrop.DragDrop.DefaultDragHandler.StartDrag(dragInfo);
        }

        /// <summary>
        /// Only groups can be dragged, which matches what DragOver and Drop accept.
        /// </summary>
        public bool CanStartDrag(IDragInfo dragInfo)
        {
            return dragInfo.SourceItem is CompetitorGroupInfo;
        }

        /// <summary>
        /// Drop has already reordered ClassOrder, so nothing is left to do after the drop or after
        /// a cancel.
        /// </summary>
        public void Dropped(IDropInfo dropInfo)
        {
        }

        public void DragCancelled()
        {
        }

        /// <summary>
        /// Returning true marks any exception raised during a drag from this source as handled.
        /// </summary>
        public bool TryCatchOccurredException(Exception exception)
        {
            return true;
        }
    }
}
