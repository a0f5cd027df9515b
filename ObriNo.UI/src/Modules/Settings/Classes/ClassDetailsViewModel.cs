/*
 * Edits one race class in the settings screen, either a new one (id 0) or an existing one loaded
 * from the timing service. On activation it loads the penalty schemes, then either resets every
 * field or copies a server record into the properties through UpdateState. UpdateState also stores
 * that record as the baseline that CanSave compares against. Each setter re-raises CanSave, and
 * Code and IsArchived also rerun the duplicate-code check against the sibling classes passed in.
 * Save adds or updates depending on whether a baseline exists, and after an add it reloads the
 * record so later saves become updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Media;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using static ObriNo.Core.Model.TimeStamp;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Extensions;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using Xceed.Wpf.Toolkit;

namespace ObriNo.UI.Modules.Settings.Classes
{
    public class ClassDetailsViewModel : ScreenEx
    {
        private readonly ITimingServiceClient _timingServiceClient;
        private bool _allowPersonalTransponders;
        private bool _allowSubClassLapRecords;
        /// <summary>
        /// Created on each activation and disposed on deactivation, so server updates are applied
        /// only while the screen is active.
        /// </summary>
        private IDisposable _classChangedSubscription;
        private string _code;
        private bool _isArchived;
        private bool _isChampClass;
        private bool _isNew;
        private bool _isOwnerDriver;
        private string _className;
        /// <summary>
        /// Last record received from the server. Null means the class is unsaved, which makes
        /// CanSave skip change detection and makes Save call AddRaceClass instead of
        /// UpdateRaceClass.
        /// </summary>
        private RaceClassInfo _originalState;
        private Precision _precision;
        /// <summary>
        /// Zero while creating a class. Save replaces it with the id returned by AddRaceClass.
        /// </summary>
        private int _raceClassId;
        /// <summary>
        /// Sibling classes, used only to look for another non-archived class with the same code.
        /// </summary>
        private readonly IEnumerable<ClassViewModel> _allClasses;
        private Color? _selectedBackgroundColour;
        private Color? _selectedNoviceBackgroundColour;
        private Color? _selectedNoviceTextColour;
        private SelectionItem<PenaltySchemeInfo> _selectedPenaltyScheme;
        private Color? _selectedTextColour;
        private string _codeError;

        /// <summary>
        /// The collections are created once and exposed as get-only properties, so bound views keep
        /// the same instances while OnActivate and UpdateState clear and refill them.
        /// </summary>
        public ClassDetailsViewModel(int raceClassId, IEnumerable<ClassViewModel> allClasses, ITimingServiceClient timingServiceClient)
        {
            _raceClassId = raceClassId;
            _allClasses = allClasses;
            _timingServiceClient = timingServiceClient;
            PenaltySchemes = new BindableCollection<SelectionItem<PenaltySchemeInfo>>();
            SubClasses = new BindableCollection<SubClassViewModel>();
            RecentPlateColours = new BindableCollection<ColorItem>();
            RecentTextColours = new BindableCollection<ColorItem>();
        }

        public bool IsNew
        {
            get => _isNew;
            set => Set(ref _isNew, value);
        }

        public string ClassName
        {
            get => _className;
            set
            {
                Set(ref _className, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public string Code
        {
            get => _code;
            set
            {
                Set(ref _code, value);
                CheckForDuplicateCode(value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        /// <summary>
        /// Collects the other non-archived classes whose code equals the given one exactly,
        /// excluding this class by id, and sets CodeError to name them. When this class is itself
        /// archived, nothing matches and the error clears. Example: if "GT Cup" and "Sports" both
        /// use "GT", a third class given Code "GT" gets "This code is already used by GT
        /// Cup,Sports".
        /// </summary>
        private void CheckForDuplicateCode(string code)
        {
            var allClassesWithThisCode = _allClasses.Where(c => IsArchived == false && c.Code == code && c.IsArchived == false && c.RaceClassId != _raceClassId).ToList();
            CodeError = allClassesWithThisCode.Count > 0 ? $"This code is already used by {string.Join(",", allClassesWithThisCode.Select(x => x.ClassName))}" : null;
        }

        public string CodeError
        {
            get => _codeError;
            set => Set(ref _codeError, value);
        }

        public IObservableCollection<SubClassViewModel> SubClasses { get; }

        public IObservableCollection<ColorItem> RecentPlateColours { get; }
        public IObservableCollection<ColorItem> RecentTextColours { get; }
        public Color? SelectedBackgroundColour
        {
            get => _selectedBackgroundColour;
            set => Set(ref _selectedBackgroundColour, value);
        }

        public Color? SelectedTextColour
        {
            get => _selectedTextColour;
            set => Set(ref _selectedTextColour, value);
        }
        /// <summary>
        /// Derived from IsOwnerDriver, whose setter raises the change for this name.
        /// </summary>
        public bool ShowNovicePlateColours => IsOwnerDriver;

        public Color? SelectedNoviceBackgroundColour
        {
            get => _selectedNoviceBackgroundColour;
            set => Set(ref _selectedNoviceBackgroundColour, value);
        }

        public Color? SelectedNoviceTextColour
        {
            get => _selectedNoviceTextColour;
            set => Set(ref _selectedNoviceTextColour, value);
        }

        public bool AllowSubClassLapRecords
        {
            get => _allowSubClassLapRecords;
            set
            {
                Set(ref _allowSubClassLapRecords, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public bool IsArchived
        {
            get => _isArchived;
            set
            {
                Set(ref _isArchived, value);
                CheckForDuplicateCode(Code);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public bool IsChampClass
        {
            get => _isChampClass;
            set
            {
                Set(ref _isChampClass, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public bool AllowPersonalTransponders
        {
            get => _allowPersonalTransponders;
            set
            {
                Set(ref _allowPersonalTransponders, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public bool IsOwnerDriver
        {
            get => _isOwnerDriver;
            set
            {
                Set(ref _isOwnerDriver, value);
                NotifyOfPropertyChange(nameof(CanSave));
                NotifyOfPropertyChange(nameof(ShowNovicePlateColours));
            }
        }

        public Precision Precision
        {
            get => _precision;
            set
            {
                Set(ref _precision, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public IObservableCollection<SelectionItem<PenaltySchemeInfo>> PenaltySchemes { get; }

        public SelectionItem<PenaltySchemeInfo> SelectedPenaltyScheme
        {
            get => _selectedPenaltyScheme;
            set
            {
                Set(ref _selectedPenaltyScheme, value);
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        /// <summary>
        /// Requires a name, a code and no duplicate-code error. With no baseline, any valid entry
        /// can be saved. Otherwise the result is true only when a compared field differs from the
        /// last server record.
        /// </summary>
        public bool CanSave
        {
            get
            {
                if(string.IsNullOrWhiteSpace(ClassName) || string.IsNullOrWhiteSpace(Code) || !string.IsNullOrEmpty(CodeError)) return false;
                if(_originalState == null) return true;

                // Rows with blank codes are dropped, so the trailing empty row never counts. Rows
                // are compared in order, so reordering counts as a change. Example: code "A",
                // background "#FF0000" and a null foreground give "A|#FF0000|".
                var subClasses = SubClasses.Where(sc => !string.IsNullOrWhiteSpace(sc.Code)).Select(sc => $"{sc.Code}|{sc.NumberBgColour}|{sc.NumberFgColour}");
                var origSubClasses = _originalState.SubClasses.Select(sc => $"{sc.Code}|{sc.NumberBgColour}|{sc.NumberFgColour}");

                if(ClassName != _originalState.Name || Code != _originalState.Code || subClasses.SequenceEqual(origSubClasses) == false) return true;
                if(AllowSubClassLapRecords != _originalState.AllowSubClassLapRecords || IsArchived != _originalState.IsArchived || IsChampClass != _originalState.IsChampClass || AllowPersonalTransponders != _originalState.AllowPersonalTransponders || Precision != _originalState.Precision || IsOwnerDriver != _originalState.IsOwnerDriver) return true;
                // The penalty scheme counts only when something is selected. The placeholder has
                // id 0.
                if(SelectedPenaltyScheme != null && SelectedPenaltyScheme.Id != _originalState.PenaltySchemeId) return true;

                return false;
            }
        }

        /// <summary>
        /// Penalty schemes load first because both branches pick SelectedPenaltyScheme from that
        /// list. The list starts with a placeholder whose Id is 0 and whose Item is null. If the
        /// result reports failure, the list keeps its previous contents.
        /// </summary>
        protected override async void OnActivate()
        {
            try
            {
                var getPenaltySchemeResult = await _timingServiceClient.GetPenaltySchemes(false);
                if(getPenaltySchemeResult.Success)
                {
                    this.PenaltySchemes.Clear();
                    this.PenaltySchemes.AddRange(new[] { new SelectionItem<PenaltySchemeInfo> { Id = 0, Name = "<select penalty scheme>" } }.Concat(getPenaltySchemeResult.Schemes.Select(s => new SelectionItem<PenaltySchemeInfo> { Id = s.PenaltySchemeId, Name = s.Name, Item = s })));
                }

                // Clears the baseline, resets every field and selects the placeholder scheme. The
                // sub-class list gets one empty row carrying the callback that keeps a blank row
                // at the end.
                if(_raceClassId == 0) // Add new
                {
                    _originalState = null;
                    IsNew = true;
                    IsArchived = false;
                    ClassName = string.Empty;
                    Code = string.Empty;
                    SubClasses.Clear();
                    SubClasses.Add(new SubClassViewModel(sc => EnsureBlankSubClassRow()));
                    AllowSubClassLapRecords = false;
                    IsChampClass = false;
                    AllowPersonalTransponders = false;
                    IsOwnerDriver = false;
                    Precision = Precision.Thousandths;
                    SelectedPenaltyScheme = PenaltySchemes.FirstOrDefault();
                    this.SelectedBackgroundColour = null;
                    this.SelectedTextColour = null;
                    this.SelectedNoviceBackgroundColour = null;
                    this.SelectedNoviceTextColour = null;
                }
                else
                {
                    var raceClassResponse = await _timingServiceClient.GetRaceClass(_raceClassId);
                    if(raceClassResponse.Success) UpdateState(raceClassResponse.RaceClass);
                }

                // The filter reads _raceClassId each time a notification arrives. After Save
                // assigns the id of a newly added class, notifications for that id therefore
                // match.
                _classChangedSubscription = _timingServiceClient.RaceClassUpdated.Where(x => x.RaceClassId == _raceClassId).Subscribe(x => UpdateState(x.NewRaceClassInfo));
                base.OnActivate();
            }
            catch(Exception)
            {
                // Don't let exception bubble because then it goes to the dispatcher global exception handler
            }
        }

        /// <summary>
        /// The baseline is stored before any setter runs, so every CanSave check raised by the
        /// setters below compares against the incoming record.
        /// </summary>
        private void UpdateState(RaceClassInfo cls)
        {
            this._originalState = cls;

            IsNew = cls.RaceClassId == 0;
            IsArchived = cls.IsArchived;
            // IsArchived is set first so that the duplicate check run by the Code setter uses the
            // incoming archived flag.
            Code = cls.Code;
            ClassName = cls.Name;
            SubClasses.Clear();
            // Rows built from server data have no callback, so editing them never adds a blank
            // row. Only the trailing row added next carries the callback. Any edit of their code
            // or colours refreshes CanSave.
            SubClasses.AddRange(cls.SubClasses.Select(sc => new SubClassViewModel { Code = sc.Code, NumberBgColour = sc.NumberBgColour, NumberFgColour = sc.NumberFgColour }));
            foreach (var row in SubClasses) row.PropertyChanged += (s, e) => NotifyOfPropertyChange(nameof(CanSave));
            SubClasses.Add(new SubClassViewModel(sc => EnsureBlankSubClassRow()));
            AllowSubClassLapRecords = cls.AllowSubClassLapRecords;
            IsChampClass = cls.IsChampClass;
            AllowPersonalTransponders = cls.AllowPersonalTransponders;
            Precision = cls.Precision;
            IsOwnerDriver = cls.IsOwnerDriver;
            // Null when the stored scheme id is not in the loaded list.
            SelectedPenaltyScheme = PenaltySchemes.FirstOrDefault(x => x.Id == cls.PenaltySchemeId);
            SelectedBackgroundColour = GetSelectedColour(Colours.StandardNumberPlateColors, RecentPlateColours, cls.NumberBgColour);
            SelectedTextColour = GetSelectedColour(Colours.StandardTextColors, RecentTextColours, cls.NumberFgColour);
            SelectedNoviceBackgroundColour = GetSelectedColour(Colours.StandardNumberPlateColors, RecentPlateColours, cls.NoviceNumberBgColour);
            SelectedNoviceTextColour = GetSelectedColour(Colours.StandardTextColors, RecentTextColours, cls.NoviceNumberFgColour);
        }

        /// <summary>
        /// Called by callback-carrying rows whenever their code is assigned. It re-raises CanSave.
        /// It appends a new callback-carrying empty row only when no row has a blank code, so
        /// typing into the last empty row adds one below it, while clearing a code adds nothing.
        /// </summary>
        private void EnsureBlankSubClassRow()
        {
            NotifyOfPropertyChange(nameof(CanSave));
            if (SubClasses.All(sc => !string.IsNullOrWhiteSpace(sc.Code))) SubClasses.Add(new SubClassViewModel(sc => EnsureBlankSubClassRow()));
        }

        /// <summary>
        /// Returns null for a blank string. Otherwise it looks for an entry whose HTML string
        /// equals the stored text, first among the standard colours and then among the recent ones,
        /// and returns that entry's Color. Only when neither list matches is the string parsed with
        /// ToColor.
        /// </summary>
        private static Color? GetSelectedColour(IEnumerable<ColorItem> standardColours, IEnumerable<ColorItem> recentColours, string selectedColour)
        {
            if(String.IsNullOrWhiteSpace(selectedColour)) return null;
            var standard = standardColours.FirstOrDefault(c => c.Color.HasValue && c.Color.ToHtmlString() == selectedColour);
            if(standard != null) return standard.Color;

            var recent = recentColours.FirstOrDefault(c => c.Color.HasValue && c.Color.ToHtmlString() == selectedColour);
            if (recent != null) return recent.Color;

            return selectedColour.ToColor();
        }

        /// <summary>
        /// Clearing the field leaves no old reference behind; the next activation subscribes again.
        /// </summary>
        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            _classChangedSubscription?.SafeDispose();
            _classChangedSubscription = null;
        }

        /// <summary>
        /// Rows with blank codes, including the trailing empty row, are left out of the saved
        /// sub-classes.
        /// </summary>
        public async void Save()
        {
            try
            {
                var subClasses = SubClasses.Where(sc => !string.IsNullOrWhiteSpace(sc.Code)).Select(sc => new SubClassInfo { Code = sc.Code, NumberBgColour = sc.NumberBgColour, NumberFgColour = sc.NumberFgColour }).ToArray();
                // The placeholder scheme has no Item, so choosing it, or selecting nothing, sends
                // 0.
                var penaltySchemeId = this.SelectedPenaltyScheme?.Item?.PenaltySchemeId ?? 0;
                bool success;
                if (_originalState == null) // Add new
                {
                    var result = await _timingServiceClient.AddRaceClass(Code, ClassName, subClasses, AllowSubClassLapRecords, IsArchived, IsChampClass, AllowPersonalTransponders, Precision, IsOwnerDriver, penaltySchemeId, SelectedBackgroundColour.ToHtmlString(), SelectedTextColour.ToHtmlString(), SelectedNoviceBackgroundColour.ToHtmlString(), SelectedNoviceTextColour.ToHtmlString());
                    success = result.Success;
                    // The record is fetched with the returned id and passed to UpdateState. That
                    // sets the baseline, so the next Save takes the update branch.
                    _raceClassId = result.RaceClassId;

                    var getRaceClassResult = await _timingServiceClient.GetRaceClass(_raceClassId);
                    if (getRaceClassResult.Success) UpdateState(getRaceClassResult.RaceClass);
                }
                else // Update
                {
                    var updateResult = await _timingServiceClient.UpdateRaceClass(_raceClassId, Code, ClassName, subClasses, AllowSubClassLapRecords, IsArchived, IsChampClass, AllowPersonalTransponders, Precision, IsOwnerDriver, penaltySchemeId, SelectedBackgroundColour.ToHtmlString(), SelectedTextColour.ToHtmlString(), SelectedNoviceBackgroundColour.ToHtmlString(), SelectedNoviceTextColour.ToHtmlString());
                    success = updateResult.Success;
                }

                // Lets bound views re-read CanSave after a successful save.
                if(success) NotifyOfPropertyChange(nameof(CanSave));
            }
            catch(Exception)
            {
                // Don't let exception bubble because then it goes to the dispatcher global exception handler
            }
        }
    }
}
