/*
 * Backs the general settings page of an event template, turning a GetEventTemplateArgs.Response
 * into bindable properties and option lists. The constructor fills the fixed enum choices, and
 * Initialize later loads the template values, tracks, classes and championships. Initialize also
 * keeps the response in _originalState. The competitor group and grid settings lists always end in
 * a blank entry, and their change callbacks append a new blank once every entry is filled in. Some
 * setters are coupled: turning ImportDrivers on clears CreateKarts, and changing the number
 * display mode re-evaluates ShowRentalOptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.UI.CommonViewModels;
using ObriNoService.Contracts.Command.Templates;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Template;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Settings.Templates
{
    /// <summary>
    /// Settings page shown under the fixed Name "Template Settings", with validation on
    /// TemplateName supplied through BuildValidators.
    /// </summary>
    public class TemplateGeneralSettingsViewModel : TemplateItemViewModelBase
    {
        private SelectionItem _selectedTrack;
        private bool _importDrivers;
        private bool _champEvent;
        private int _numberOfDrivers;
        private bool _createKarts;
        private string _competitorPrefix;
        private bool _useSameKart;
        private bool _useTxMap;
        private bool _allocateKartNumbers;
        private bool _publish;
        private string _resultCodePrefix;
        private bool _showGridWizard;
        private bool _interleave;
        private string _templateName;
        private EnumItemViewModel<NumberDisplayMode> _selectedNumberDisplayMode;
        private SelectionItem<KartAssignmentType> _selectedKartAssignmentType;
        private EnumItemViewModel<CompetitorGroupAssignment> _selectedCompetitorGroupAssignment;
        private bool _canUseTransponderMap;
        private string _groupName;
        private int _sequence;
        private bool _requireEventName;
        private bool _enableGroups;
        /// <summary>
        /// Holds the response passed to the most recent Initialize call.
        /// </summary>
        private GetEventTemplateArgs.Response _originalState;

        public TemplateGeneralSettingsViewModel()
        {
            // Tracks, classes, championships, groups and grid settings start empty and are filled
            // only by Initialize; the three option lists built here are fixed for the life of the
            // instance.
            Tracks = new BindableCollection<SelectionItem>();
            NumberDisplayModes = new BindableCollection<EnumItemViewModel<NumberDisplayMode>>
            {
                EnumItemViewModel.Create(NumberDisplayMode.KartNumber),
                EnumItemViewModel.Create(NumberDisplayMode.TransponderNumber)
            };
            // Every entry passes a display name, so CreateKartAssignmentTypeItems never falls back
            // to the enum description for these three items.
            KartAssignmentTypes = new BindableCollection<SelectionItem<KartAssignmentType>>
            {
                CreateKartAssignmentTypeItems(KartAssignmentType.None, "Default"),
                CreateKartAssignmentTypeItems(KartAssignmentType.Manual, "Manual"),
                CreateKartAssignmentTypeItems(KartAssignmentType.FirstLoopPassing, "First loop passing")
            };
            CompetitorGroupAssignments = new BindableCollection<EnumItemViewModel<CompetitorGroupAssignment>>
            {
                EnumItemViewModel.Create(CompetitorGroupAssignment.None),
                EnumItemViewModel.Create(CompetitorGroupAssignment.OddEven),
                EnumItemViewModel.Create(CompetitorGroupAssignment.EvenOdd),
                EnumItemViewModel.Create(CompetitorGroupAssignment.ChampionshipPosition),
                EnumItemViewModel.Create(CompetitorGroupAssignment.Random)
            };
            CompetitorGroups = new BindableCollection<CompetitorGroupTemplateViewModel>();
            Classes = new BindableCollection<RaceClassInfo>();
            SelectedClasses = new BindableCollection<RaceClassInfo>();
            Championships = new BindableCollection<ChampionshipInfo>();
            SelectedChampionships = new BindableCollection<ChampionshipInfo>();
            GridSettings = new BindableCollection<GridSettingsViewModel>();
        }

        public override string Name => "Template Settings";

        public override double ItemSequence => -1000d;

        public string TemplateName
        {
            get => _templateName;
            set => Set(ref _templateName, value);
        }

        public string GroupName
        {
            get => _groupName;
            set => Set(ref _groupName, value);
        }

        public int Sequence
        {
            get => _sequence;
            set => Set(ref _sequence, value);
        }

        public bool RequireEventName
        {
            get => _requireEventName;
            set => Set(ref _requireEventName, value);
        }

        public IObservableCollection<SelectionItem> Tracks { get; }

        public SelectionItem SelectedTrack
        {
            get => _selectedTrack;
            set => Set(ref _selectedTrack, value);
        }

        public IObservableCollection<RaceClassInfo> Classes { get; }

        public IObservableCollection<RaceClassInfo> SelectedClasses { get; }

        public IObservableCollection<ChampionshipInfo> Championships { get; }

        public IObservableCollection<ChampionshipInfo> SelectedChampionships { get; }

        public bool ImportDrivers
        {
            get => _importDrivers;
            set
            {
                // Only a true value touches CreateKarts; setting ImportDrivers to false leaves
                // CreateKarts as it was.
                Set(ref _importDrivers, value);
                if (value)
                {
                    CreateKarts = false;
                }
            }
        }

        public bool ChampEvent
        {
            get => _champEvent;
            set => Set(ref _champEvent, value);
        }

        public int NumberOfDrivers
        {
            get => _numberOfDrivers;
            set => Set(ref _numberOfDrivers, value);
        }

        public bool CreateKarts
        {
            get => _createKarts;
            set => Set(ref _createKarts, value);
        }

        public string CompetitorPrefix
        {
            get => _competitorPrefix;
            set => Set(ref _competitorPrefix, value);
        }

        public bool CanUseTransponderMap
        {
            get => _canUseTransponderMap;
            set => Set(ref _canUseTransponderMap, value);
        }

        public IObservableCollection<EnumItemViewModel<NumberDisplayMode>> NumberDisplayModes { get; }

        public EnumItemViewModel<NumberDisplayMode> SelectedNumberDisplayMode
        {
            get => _selectedNumberDisplayMode;
            set
            {
                Set(ref _selectedNumberDisplayMode, value);
                // ShowRentalOptions is computed from this selection, so it needs its own change
                // notice for bindings to refresh.
                NotifyOfPropertyChange(nameof(ShowRentalOptions));
            }
        }

        /// <summary>
        /// False when nothing is selected, and true only for TransponderNumber.
        /// </summary>
        public bool ShowRentalOptions => SelectedNumberDisplayMode != null && SelectedNumberDisplayMode.Item == NumberDisplayMode.TransponderNumber;

        public IObservableCollection<SelectionItem<KartAssignmentType>> KartAssignmentTypes { get; }

        public SelectionItem<KartAssignmentType> SelectedKartAssignmentType
        {
            get => _selectedKartAssignmentType;
            set => Set(ref _selectedKartAssignmentType, value);
        }

        public bool UseSameKart
        {
            get => _useSameKart;
            set => Set(ref _useSameKart, value);
        }

        public bool UseTxMap
        {
            get => _useTxMap;
            set => Set(ref _useTxMap, value);
        }

        public bool AllocateKartNumbers
        {
            get => _allocateKartNumbers;
            set => Set(ref _allocateKartNumbers, value);
        }

        public bool Publish
        {
            get => _publish;
            set => Set(ref _publish, value);
        }

        public string ResultCodePrefix
        {
            get => _resultCodePrefix;
            set => Set(ref _resultCodePrefix, value);
        }

        public bool ShowGridWizard
        {
            get => _showGridWizard;
            set => Set(ref _showGridWizard, value);
        }

        public bool Interleave
        {
            get => _interleave;
            set => Set(ref _interleave, value);
        }

        public IObservableCollection<CompetitorGroupTemplateViewModel> CompetitorGroups { get; }

        public bool EnableGroups
        {
            get => _enableGroups;
            set => Set(ref _enableGroups, value);
        }

        public IObservableCollection<EnumItemViewModel<CompetitorGroupAssignment>> CompetitorGroupAssignments { get; }

        public EnumItemViewModel<CompetitorGroupAssignment> SelectedCompetitorGroupAssignment
        {
            get => _selectedCompetitorGroupAssignment;
            set => Set(ref _selectedCompetitorGroupAssignment, value);
        }

        public IObservableCollection<GridSettingsViewModel> GridSettings { get; }

        /// <summary>
        /// This page ignores the sibling session names, groups and merge names offered before
        /// activation.
        /// </summary>
        protected override void OnPreActivate(List<string> otherSessionNames, List<CompetitorGroupTemplateViewModel> competitorGroups, List<string> sessionGroups, List<string> mergeNames)
        {
            
        }

        /// <summary>
        /// Copies the template response into the view model, replacing the contents of every list.
        /// Later steps read properties set by earlier ones, so the order of assignments matters.
        /// </summary>
        public void Initialize(GetEventTemplateArgs.Response templateResponse, List<RaceClassInfo> classes, List<ChampionshipInfo> championships, List<TrackInfo> tracks)
        {
            _originalState = templateResponse;

            TemplateName = templateResponse.Name;
            GroupName = templateResponse.Group;
            Sequence = templateResponse.Sequence;
            CanUseTransponderMap = templateResponse.CanUseTxMap;

            var template = templateResponse.Template;
            Tracks.Clear();
            // The list always starts with a placeholder whose Id is -1, followed by one item per
            // track. For example, two tracks give three items, with the placeholder at index 0.
            Tracks.AddRange(new[] { new SelectionItem { Id = -1, Name = "<no default>" } }.Concat(tracks.Select(t => new SelectionItem { Id = t.TrackId, Name = t.Name, Code = t.Code })));
            // The event name is required only when the template leaves it null or empty.
            RequireEventName = string.IsNullOrEmpty(template.EventName);
            // A TrackId that matches no listed track, including a missing default, selects the
            // "<no default>" placeholder.
            SelectedTrack = Tracks.FirstOrDefault(t => t.Id == template.TrackId) ?? Tracks[0];
            // ImportDrivers is set before CreateKarts, so the template's CreateKarts value is
            // applied afterwards and wins even when both flags are true.
            ImportDrivers = template.ImportDrivers;
            ChampEvent = template.ChampEvent;
            NumberOfDrivers = template.NumberOfCompetitors;
            CreateKarts = template.CreateKarts;
            CompetitorPrefix = template.CompetitorPrefix;
            UseSameKart = template.RetainKartAcrossSessions;
            // The transponder map is on only if the response allows it and the template asks for
            // it; a null template value counts as false.
            UseTxMap = CanUseTransponderMap && (template.UseTransponderMap ?? false);
            // This reads UseTxMap as set on the line above, so kart numbers are allocated only
            // when the transponder map is in use.
            AllocateKartNumbers = UseTxMap && template.AllocateKartNumbers;
            Publish = template.PublishResults;
            ResultCodePrefix = template.ResultCodePrefix;
            ShowGridWizard = template.ShowGridWizard;
            Interleave = template.Interleave ?? false;
            // The template's own mode takes priority over the response default. If the result
            // matches no option, the first option, KartNumber, is selected.
            var numberDisplayMode = template.NumberDisplayMode ?? templateResponse.DefaultNumberDisplayMode;
            SelectedNumberDisplayMode = NumberDisplayModes.FirstOrDefault(dm => dm.Item == numberDisplayMode) ?? NumberDisplayModes[0];
            // An unmatched assignment type selects the first item, None shown as "Default".
            SelectedKartAssignmentType = KartAssignmentTypes.FirstOrDefault(ka => ka.Item == template.KartAssignmentType) ?? KartAssignmentTypes[0];

            CompetitorGroups.Clear();
            // Each group view model gets CompetitorGroupChanged as its callback, so edits to it
            // can grow the list.
            CompetitorGroups.AddRange(template.CompetitorGroups.Select(g => new CompetitorGroupTemplateViewModel(CompetitorGroupChanged) { Code = g.Code, Name = g.Name, MinCompetitorThreshold = g.MinCompetitorThreshold }));
            // A trailing blank group gives the user a row for entering a new group.
            CompetitorGroups.Add(new CompetitorGroupTemplateViewModel(CompetitorGroupChanged));
            // Groups count as enabled only when the template itself has groups; the blank row
            // added above is not counted.
            EnableGroups = template.CompetitorGroups.Length > 0;

            // An unmatched group assignment selects the first option, None.
            SelectedCompetitorGroupAssignment = CompetitorGroupAssignments.FirstOrDefault(ga => ga.Item == template.GroupAssignment) ?? CompetitorGroupAssignments[0];

            GridSettings.Clear();
            GridSettings.AddRange(template.GenerateGridsForGroups.Select(gs => new GridSettingsViewModel(GridSettingChanged) { GroupName = gs.GroupName, HeatsPerDriver = gs.HeatsPerDriver, MaxOnGrid = gs.MaxOnGrid, KeepGroupsTogether = gs.KeepGroupsTogether }));
            // The trailing blank grid row has no group name and defaults to 1 heat per driver, 20
            // on the grid, with groups not kept together.
            GridSettings.Add(new GridSettingsViewModel(GridSettingChanged) { HeatsPerDriver = 1, MaxOnGrid = 20, KeepGroupsTogether = false });

            Classes.Clear();
            SelectedClasses.Clear();
            // Archived classes are hidden unless the template already uses them, so an existing
            // selection still has a matching entry in the list.
            Classes.AddRange(classes.Where(c => !c.IsArchived || template.RaceClassIds.Contains(c.RaceClassId)));
            // Selected items are taken from Classes rather than the raw input, so every selected
            // class is also in the list.
            SelectedClasses.AddRange(Classes.Where(c => template.RaceClassIds.Contains(c.RaceClassId)));

            Championships.Clear();
            SelectedChampionships.Clear();
            // Same rule as for classes: archived championships stay only if the template
            // references them, and the selection is drawn from the filtered list.
            Championships.AddRange(championships.Where(c => !c.Archived || template.ChampionshipIds.Contains(c.ChampionshipId)));
            SelectedChampionships.AddRange(Championships.Where(c => template.ChampionshipIds.Contains(c.ChampionshipId)));
        }

        /// <summary>
        /// Appends a blank group only when every entry, including the trailing one, has a
        /// non-whitespace Code. For example, with groups A, B and a blank row, typing C into the
        /// blank row leaves no empty code, so a fourth, blank row is added. An empty list is left
        /// unchanged.
        /// </summary>
        private void CompetitorGroupChanged()
        {
            if (CompetitorGroups.Count > 0)
            {
                if (CompetitorGroups.All(g => !string.IsNullOrWhiteSpace(g.Code)))
                {
                    CompetitorGroups.Add(new CompetitorGroupTemplateViewModel(CompetitorGroupChanged));
                }
            }
        }

        /// <summary>
        /// Works like CompetitorGroupChanged but checks GroupName. The new blank row is built
        /// without the HeatsPerDriver and MaxOnGrid values that Initialize gives its trailing row.
        /// </summary>
        private void GridSettingChanged()
        {
            if (GridSettings.Count > 0)
            {
                if (GridSettings.All(g => !string.IsNullOrWhiteSpace(g.GroupName)))
                {
                    GridSettings.Add(new GridSettingsViewModel(GridSettingChanged));
                }
            }
        }

        /// <summary>
        /// Id is the enum's integer value. Name uses the enum's Description() only when
        /// nameOverride is null, and Code is always an empty string.
        /// </summary>
        private SelectionItem<KartAssignmentType> CreateKartAssignmentTypeItems(KartAssignmentType assignmentType, string nameOverride)
        {
            return new SelectionItem<KartAssignmentType>
            {
                Id = (int)assignmentType,
                Item = assignmentType,
                Name = nameOverride ?? assignmentType.Description(),
                Code = ""
            };
        }

        /// <summary>
        /// Only TemplateName is checked: null or whitespace gives "Name is required", and any other
        /// value returns null.
        /// </summary>
        protected override Dictionary<string, Func<string>> BuildValidators()
        {
            return new Dictionary<string, Func<string>>
            {
                {nameof(TemplateName), () => string.IsNullOrWhiteSpace(TemplateName) ? "Name is required" : null}
            };
        }
    }
}
