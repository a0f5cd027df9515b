/*
 * Backs the editor for one competitor's entry in an event. Initialize copies the event settings,
 * championship, groups and competitor into bindable properties, and many derived Show and Enable
 * properties decide which panels the view shows. Saving, merging and deleting are not done here:
 * they are handed to callbacks passed to the constructor, with save first going through a
 * suspected-duplicate check and delete through a confirmation step. While the screen is active it
 * listens to the timing service's competitor-added and competitor-updated streams, and reloads its
 * fields through RefreshCompetitor when a notification matches the entry being edited. The country
 * list is fetched on initialize and seeds the nationality choice.
 */
using ObriNo.Core.Enums;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ObriNo.UI.Modules.Events
{
    public class CompetitorDetailViewModel : ScreenEx
    {
        private string _selectedSubClasse;
        private string _competitorName;
        private string _number;
        private bool _selected;
        private int _personalTransponder;
        private int _hireTransponder;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly Func<CompetitorDetailViewModel,Task> _saveAction;
        private readonly Func<CompetitorDetailViewModel,Task> _mergeAction;
        private readonly Func<CompetitorDetailViewModel,Task> _deleteAction;
        /// <summary>
        /// Called with the current CompetitorId and CompetitorName before an unconfirmed save; a
        /// non-empty result stops the save and is shown in Duplicates.
        /// </summary>
        private readonly Func<int,string,IEnumerable<CompetitorListViewModel>> _findSuspectedDuplicates;
        private int _competitorId;
        private int _eventCompetitorId;
        private bool _showPersonalTxPanel;
        private string _teamName;
        private string _chassisMake;
        private string _engineMake;
        private bool _isOwnerDriver;
        private bool _isTeamEvent;
        private bool _isNovice;
        private bool _focusNumber;
        private bool _focusName;
        private short? _registrationOrder;
        private bool _showRegistrationOrderPanel;
        private bool _isMember;
        private bool _showIsMember;
        private bool _isLateEntry;
        private CompetitorGroupInfo _selectedGroup;
        private bool _showGroupsPanel;
        private bool _transponderError;
        private bool _isDuplicateTx;
        private string _classCode;
        private string _licenseNumber;
        private string _externalId;
        private bool _showExternalIdPanel;
        private bool _wasImported;
        /// <summary>
        /// Assigned only in Initialize; ShowNationality reads it, so that getter depends on
        /// Initialize having run.
        /// </summary>
        private EventSettingsInfo _eventSettings;
        private bool _hireTxPanel;
        private bool _showNumberPanel;
        private int _raceClassId;
        /// <summary>
        /// Assigned in Initialize; ShowMergeCompetitor returns false while this or its Championship
        /// is null.
        /// </summary>
        private ChampionshipViewModel _championship;
        private DateTime? _membershipStartDate;
        private bool _showSaveConfirmation;
        private bool _showDeleteConfirmation;
        private bool _showTeamDriversPanel;
        private bool _ineligibleForChampPoints;
        private bool _ineligibleForHeatPoints;
        private bool _eligableForBonusPoints;
        private CountryViewModel _selectedCountry;
        private bool _showAdditionalTxpsPanel;
        private bool _showAdditionalTransponders;
        private string _resultsNickname;
        private bool _hideOnResults;
        private bool _canDelete;
        public bool _showDelete;
        private bool _showEligableForBonusPoints;
        private string _thirdPartyId;
        private string _globalPrivenexId;
        /// <summary>
        /// Holds the subscriptions made in OnActivate; OnDeactivate disposes and empties it so
        /// notifications stop reaching a screen that is not active.
        /// </summary>
        private readonly List<IDisposable> _disposables = new List<IDisposable>();

        /// <summary>
        /// Only stores the service and callbacks and creates the empty collections; nothing is
        /// loaded until OnInitialize and Initialize run. The collections are created once and later
        /// refilled with Clear and AddRange, so bindings to them stay attached.
        /// </summary>
        public CompetitorDetailViewModel(  ITimingServiceClient timingServiceClient
                                         , Func<CompetitorDetailViewModel,Task> saveAction
                                         , Func<CompetitorDetailViewModel,Task> mergeAction
                                         , Func<CompetitorDetailViewModel,Task> deleteAction
                                         , Func<int,string,IEnumerable<CompetitorListViewModel>> findSuspectedDuplicates) 
        {
            _timingServiceClient = timingServiceClient;
            _saveAction = saveAction;
            _mergeAction = mergeAction;
            _deleteAction = deleteAction;
            _findSuspectedDuplicates = findSuspectedDuplicates;


            SubClasses = new BindableCollection<string>();
            Groups = new BindableCollection<CompetitorGroupInfo>();
            Duplicates = new BindableCollection<CompetitorListViewModel>();
            TeamDrivers = new BindableCollection<TeamDriverViewModel>();
            Countries = new BindableCollection<CountryViewModel>();
            AdditionalTransponders = new BindableCollection<AdditionalTransponderInfo>();
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            // Not awaited, since LoadCountries is async void, so OnInitialize returns before the
            // countries arrive.
            LoadCountries();
        }

        /// <summary>
        /// Any exception, and a response whose Success is false, leaves Countries as it was, which
        /// on first load is empty; RefreshCompetitor then finds no entry and SelectedCountry
        /// becomes null.
        /// </summary>
        private async void LoadCountries()
        {
            try
            {
                var response = await _timingServiceClient.GetCountries(false);
                if (response.Success)
                {
                    Countries.Clear();
                    // The placeholder with id 0 is always put first. RefreshCompetitor falls back
                    // to the first entry of Countries when there is no code or no match, so this entry must
                    // stay at index 0.
                    Countries.AddRange(new [] { new CountryViewModel(0,0,"","","<No nationality selected>")}
                    .Concat(response.Countries.OrderBy(x => x.Sequence).Select(c => new CountryViewModel(c.Id, c.Sequence, c.Privenex2, c.Privenex3, c.Name))));
                }
            }
            catch (Exception)
            {
               
            }
        }

        protected override void OnActivate()
        {
            // Each activation adds fresh subscriptions; the added notification needs an async
            // refetch, while the updated one already carries the competitor data.
            _disposables.Add(_timingServiceClient.CompetitorAdded.Subscribe(async x => await OnCompetitorAdded(x.CompetitorId, x.EventCompetitorId)));
            _disposables.Add(_timingServiceClient.CompetitorUpdated.Subscribe(x => OnCompetitorUpdated(x.Competitor)));
            base.OnActivate();
        }

        private async Task OnCompetitorAdded(int competitorId, int eventCompetitorId)
        {
            // Notifications are filtered by CompetitorId, and by EventCompetitorId once this entry
            // has one, so the entry for this person is matched. The event's own entry id is then
            // used to fetch the fresh data.
            if (competitorId != _competitorId || (_eventCompetitorId != 0 && eventCompetitorId != _eventCompetitorId))
            {
                return;
            }
            var result = await _timingServiceClient.GetCompetitor(eventCompetitorId);
            // A failed refetch carries no competitor, and the editor is left as it is.
            if (result.Competitor == null)
            {
                return;
            }
            RefreshCompetitor(result.Competitor);
        }

        /// <summary>
        /// Unlike OnCompetitorAdded, both ids must match exactly, so an unsaved entry with
        /// EventCompetitorId 0 only reacts to updates that also carry 0.
        /// </summary>
        private void OnCompetitorUpdated(EventCompetitorInfo competitor)
        {
            if (competitor.CompetitorId != _competitorId || competitor.EventCompetitorId != _eventCompetitorId)
            {
                return;
            }
            RefreshCompetitor(competitor);
        }

        protected override void OnDeactivate(bool close)
        {
            // Disposing ends each subscription; clearing the list keeps the next OnDeactivate from
            // disposing them a second time.
            _disposables.ForEach(d => d.Dispose());
            _disposables.Clear();
            base.OnDeactivate(close);
        }

        /// <summary>
        /// Order matters: Groups must be filled before RefreshCompetitor so SelectedGroup can be
        /// found, and _championship is set first so the id setters inside RefreshCompetitor
        /// re-raise ShowMergeCompetitor against the new championship.
        /// </summary>
        public void Initialize(EventSettingsInfo evtSettings, EventCompetitorInfo competitor, ChampionshipViewModel champ, IEnumerable<CompetitorGroupInfo> groups, bool hasKarts)
        {
            _eventSettings = evtSettings;
            _championship = champ;
            // Cleared before the competitor loads so a confirmation left from a previous entry
            // does not carry over and keep CanSave false.
            ShowSaveConfirmation = false;
            SubClasses.Clear();
            // The leading empty string is the no-sub-class choice; a championship with null
            // SubClasses yields just that entry.
            SubClasses.AddRange(new [] {""}.Concat(champ.SubClasses?.Select( sc => sc.Code) ?? Enumerable.Empty<string>()));
            Groups.Clear();
            Groups.AddRange(groups);
            // With one group or none the picker is hidden, and CanSave then no longer requires a
            // selected group.
            ShowGroupsPanel = Groups.Count > 1;
            // The number is editable for owner-driver championships, or when there are no karts
            // and either no transponder map is used or karts are kept across sessions. Example:
            // hasKarts false, UseTransponderMap true, RetainKartAcrossSessions false gives false
            // unless the championship is owner-driver.
            ShowNumberPanel = champ.IsOwnerDriver || (!hasKarts && (!_eventSettings.UseTransponderMap || _eventSettings.RetainKartAcrossSessions));
            ShowTeamDriversPanel = evtSettings.CompetitorType == EventCompetitorType.Team;

            RefreshCompetitor( competitor );
            TeamDrivers.Clear();
            if (competitor.TeamDrivers != null)
            {
                TeamDrivers.AddRange(competitor.TeamDrivers.Select( d => new TeamDriverViewModel{Name = d, NameChanged = OnTeamDriverNameChanged}));
            }
            // Passing a non-blank new name runs the trailing-row check: if every loaded driver has
            // a name, or there are none, one blank row is appended for entering the next driver.
            OnTeamDriverNameChanged("","x");
            // The hire transponder panel shows only when there are no karts and no transponder
            // map.
            HireTxPanel = !hasKarts && !evtSettings.UseTransponderMap;
            ShowPersonalTxPanel = champ.AllowPersonalTx;
            ShowAdditionalTxpsPanel = champ.AllowPersonalTx;
            ShowEligableForBonusPoints = champ.HasBonusPoints;
            // A null list from the competitor is treated as empty, so the extra transponder list
            // starts hidden.
            var additionalTxps = competitor.AdditionalTransponders ?? new AdditionalTransponderInfo[0];

            ShowAdditionalTransponders = additionalTxps.Any();
            AdditionalTransponders.Clear();
            AdditionalTransponders.AddRange(additionalTxps);

            // Set after RefreshCompetitor; these setters raise the dependent panel and header
            // properties.
            IsOwnerDriver = champ.IsOwnerDriver;
            IsTeamEvent = _eventSettings.IsTeamEvent;
            ShowRegistrationOrderPanel = _eventSettings.FirstHeatInOrderOfEntry;
            ShowIsMember = champ.MembersOnly;
            ShowExternalIdPanel = _eventSettings.IsImported;
            // ShowNationality has no setter and reads _eventSettings, which this method replaced,
            // so its change is raised by name.
            NotifyOfPropertyChange("ShowNationality");
        }

        
        /// <summary>
        /// Keeps a blank row at the end of TeamDrivers: once every row has a name, an empty one is
        /// added. Clearing a name neither adds nor removes rows. Example: rows "A" and "", typing
        /// "B" into the blank row leaves none blank, so a third empty row appears.
        /// </summary>
        private void OnTeamDriverNameChanged(string oldName, string newName)
        {
            // A blank new name means the edited row is itself blank, so a free row already exists.
            if (string.IsNullOrWhiteSpace(newName))
            {
                return;    
            }
            if (TeamDrivers.All(x => !string.IsNullOrWhiteSpace(x.Name)))
            {
                TeamDrivers.Add(new TeamDriverViewModel{Name = "",NameChanged = OnTeamDriverNameChanged});                
            }
        }

        /// <summary>
        /// Overwrites every editor field from the incoming data, both for Initialize and for
        /// service notifications. The ids are set first so IsNew reflects this entry when the
        /// CompetitorName setter runs, and Number is set before the name, so an entry that already
        /// has a number never receives NextNumber.
        /// </summary>
        private void RefreshCompetitor(EventCompetitorInfo competitor)
        {
            EventCompetitorId = competitor.EventCompetitorId;
            CompetitorId = competitor.CompetitorId;
            RaceClassId = competitor.RaceClassId;
            Selected = competitor.IsRacing;
            ClassCode = competitor.ClassCode;
            Number = competitor.Number;
            CompetitorName = competitor.Name;
            HideOnResults = competitor.HideOnResults;
            ResultsNickname = competitor.ResultsNickname;
            SelectedSubClasse = competitor.SubClass;
            HireTransponder = competitor.HireTransponder;
            PersonalTransponder = competitor.PersonalTransponder;
            IsNovice = competitor.IsNovice;
            ChassisMake = competitor.Chassis;
            EngineMake = competitor.Engine;
            TeamName = competitor.TeamName;
            IsLateEntry = competitor.IsLateEntry;
            IsMember = competitor.IsMember;
            MembershipStartDate = competitor.MembershipStartDate;
            RegistrationOrder = competitor.RegistrationOrder;
            LicenseNumber = competitor.LicenseNumber;
            
            ExternalId = competitor.ExternalId;
            WasImported = competitor.WasImported;
            GlobalPrivenexId = competitor.GlobalPrivenexId;
            ThirdPartyId = competitor.ThirdPartyId;
            IneligibleForChampPoints = competitor.IneligibleForChampPoints;
            IneligibleForHeatPoints = competitor.IneligibleForHeatPoints;
            EligableForBonusPoints = competitor.EligableForBonusPoints;
            
            // No matching id, or an empty Groups, leaves SelectedGroup null, which blocks CanSave
            // while the groups panel is shown.
            SelectedGroup = Groups.FirstOrDefault( g => g.Id == competitor.GroupId);

            // Matched on Privenex2; if the countries have not arrived yet the list is empty and
            // this yields null.
            SelectedCountry = !string.IsNullOrWhiteSpace(competitor.CountryCode) 
                                 ? Countries.FirstOrDefault( x => x.Privenex2 == competitor.CountryCode) ?? Countries.FirstOrDefault()
                                 : Countries.FirstOrDefault();
            
            // Both delete flags take the same value from the competitor here.
            CanDelete = competitor.CanDelete;
            ShowDelete = competitor.CanDelete;
            
        }

        public IObservableCollection<CountryViewModel> Countries { get; }

        public CountryViewModel SelectedCountry
        {
            get => this._selectedCountry;
            set => this.Set(ref this._selectedCountry, value, nameof(SelectedCountry));
        }

        /// <summary>
        /// Reads _eventSettings, so it only has a value to give after Initialize.
        /// </summary>
        public bool ShowNationality
        {
            get => IsOwnerDriver && this._eventSettings.ShowNationality;
        }

        /// <summary>
        /// Each assignment re-raises IsNew and ShowMergeCompetitor, which are computed from the two
        /// ids.
        /// </summary>
        public int CompetitorId
        {
            get => this._competitorId;
            set
            {
                this.Set(ref this._competitorId, value, nameof(CompetitorId));
                this.NotifyOfPropertyChange(nameof(IsNew));
                this.NotifyOfPropertyChange(nameof(ShowMergeCompetitor));
            }
        }

        public int EventCompetitorId
        {
            get => this._eventCompetitorId;
            set
            {
                this.Set(ref this._eventCompetitorId, value, nameof(EventCompetitorId));
                this.NotifyOfPropertyChange(nameof(IsNew));
                this.NotifyOfPropertyChange(nameof(ShowMergeCompetitor));
            }
        }

        /// <summary>
        /// True only when both ids are 0, an entry not yet saved; it gates the auto-number in
        /// CompetitorName and hides the merge option.
        /// </summary>
        private bool IsNew
        {
            get => EventCompetitorId == 0 && CompetitorId == 0;
        }

        public bool Selected
        {
            get => _selected;
            set => this.Set(ref this._selected, value, nameof(Selected));
        }

        /// <summary>
        /// Drives EnableWrapper and ShowSelectClassMessage, which for an int are exact opposites: 0
        /// disables the form and shows the message, 3 enables it and hides the message.
        /// </summary>
        public int RaceClassId
        {
            get => _raceClassId;
            set
            {
                this.Set(ref _raceClassId, value, nameof(RaceClassId));
                this.NotifyOfPropertyChange(nameof(EnableWrapper));
                this.NotifyOfPropertyChange(nameof(ShowSelectClassMessage));
            }
        }

        public bool EnableWrapper => RaceClassId > 0;

        public bool ShowSelectClassMessage => RaceClassId < 1;

        public string ClassCode
        {
            get => this._classCode;
            set => this.Set(ref this._classCode, value, nameof(ClassCode));
        }

        /// <summary>
        /// Plain property with no change notification; the CompetitorName setter reads it to
        /// pre-fill Number on a new entry.
        /// </summary>
        public string NextNumber { get; set; }

        public string Number
        {
            get => this._number;
            set => this.Set(ref this._number, value, nameof(Number));
        }

        public bool ShowNumberPanel
        {
            get => this._showNumberPanel;
            set => this.Set(ref this._showNumberPanel, value, nameof(ShowNumberPanel));
        }

        public bool ShowTeamDriversPanel
        {
            get => this._showTeamDriversPanel;
            set => this.Set(ref this._showTeamDriversPanel, value, nameof(ShowTeamDriversPanel));
        }

        /// <summary>
        /// On a new entry with no Number, the first non-blank name marks the entry as racing and
        /// takes NextNumber. Example: NextNumber "12", Number empty, typing "A" sets Selected true
        /// and Number to "12"; later keystrokes find Number filled and change nothing.
        /// </summary>
        public string CompetitorName
        {
            get => _competitorName;
            set
            {
                this.Set(ref this._competitorName, value, nameof(CompetitorName));
                if (!string.IsNullOrWhiteSpace(value) && IsNew && string.IsNullOrWhiteSpace(Number) && !string.IsNullOrWhiteSpace(NextNumber))
                {
                    _selected = true;
                    this.NotifyOfPropertyChange(nameof(Selected));
                    Number = NextNumber;
                }
                // Raised on each assignment because CanSave needs a non-blank name.
                this.NotifyOfPropertyChange(nameof(CanSave));
            }
        }

        public bool HideOnResults
        {
            get => this._hideOnResults;
            set => this.Set(ref this._hideOnResults, value, nameof(HideOnResults));
        }
        
        public string ResultsNickname
        {
            get => this._resultsNickname;
            set => this.Set(ref this._resultsNickname, value, nameof(ResultsNickname));
        }

        public int PersonalTransponder
        {
            get => _personalTransponder;
            set => this.Set(ref _personalTransponder, value, nameof(PersonalTransponder));
        }

        public int HireTransponder
        {
            get => _hireTransponder;
            set => this.Set(ref _hireTransponder, value, nameof(HireTransponder));
        }

        public bool TransponderError
        {
            get => this._transponderError;
            set => this.Set(ref this._transponderError, value, nameof(TransponderError));
        }

        public bool IsDuplicateTx
        {
            get => this._isDuplicateTx;
            set => this.Set(ref this._isDuplicateTx, value, nameof(IsDuplicateTx));
        }

        public IObservableCollection<string> SubClasses { get; }
        public string SelectedSubClasse
        {
            get => _selectedSubClasse;
            set
            {
                this.Set(ref _selectedSubClasse, value, nameof(SelectedSubClasse));
                this.NotifyOfPropertyChange(nameof(FormattedSubClass));
            }
        }

        /// <summary>
        /// Examples: sub class "A" with novice gives "A- N", "A" without novice gives "A-", blank
        /// with novice gives "N", blank without novice gives an empty string. The IsNovice setter
        /// raises it as well.
        /// </summary>
        public string FormattedSubClass
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(SelectedSubClasse))
                {
                    return SelectedSubClasse + "-" + (IsNovice ? " N" : "");
                }

                return IsNovice ? $"N":"";
            }
        }

        public IObservableCollection<CompetitorGroupInfo> Groups { get; }
        /// <summary>
        /// Raises CanSave because a group is required while ShowGroupsPanel is true.
        /// </summary>
        public CompetitorGroupInfo SelectedGroup
        {
            get => _selectedGroup;
            set
            {
                Set(ref _selectedGroup, value, nameof(SelectedGroup));
                NotifyOfPropertyChange(nameof(CanSave));
            }
        }
        public bool ShowGroupsPanel
        {
            get => this._showGroupsPanel;
            set => this.Set(ref this._showGroupsPanel, value, nameof(ShowGroupsPanel));
        }

        public bool IneligibleForChampPoints
        {
            get => this._ineligibleForChampPoints;
            set => this.Set(ref this._ineligibleForChampPoints, value, nameof(IneligibleForChampPoints));
        }

        public bool IneligibleForHeatPoints
        {
            get => this._ineligibleForHeatPoints;
            set => this.Set(ref this._ineligibleForHeatPoints, value, nameof(IneligibleForHeatPoints));
        }

        public bool EligableForBonusPoints
        {
            get => this._eligableForBonusPoints;
            set => this.Set(ref this._eligableForBonusPoints, value, nameof(EligableForBonusPoints));
        }
        public bool ShowEligableForBonusPoints
        {
            get => this._showEligableForBonusPoints;
            set => this.Set(ref this._showEligableForBonusPoints, value, nameof(ShowEligableForBonusPoints));
        }

        /// <summary>
        /// Return saves through the same path as the Save button, subject to CanSave; other keys
        /// and events that are not keyboard events do nothing.
        /// </summary>
        public async Task OnKeyPress(ActionExecutionContext context)
        {
            var eventArgs = context.EventArgs as KeyEventArgs;
            if (eventArgs != null )
            {
                if( eventArgs.Key == Key.Return && CanSave )
                {
                    await SaveChanges(false);
                }
            }
        }

        public async Task Save()
        {
            await SaveChanges(false);
        }

        public async Task Delete()
        {
            await DeleteCompetitor(false);
        }

        public IObservableCollection<CompetitorListViewModel> Duplicates { get; }
        public IObservableCollection<TeamDriverViewModel> TeamDrivers { get; }


        /// <summary>
        /// While the duplicate confirmation shows, CanSave is false, so neither Return nor Save can
        /// start a second check.
        /// </summary>
        public bool ShowSaveConfirmation
        {
            get => this._showSaveConfirmation;
            set
            {
                this.Set(ref this._showSaveConfirmation, value, nameof(ShowSaveConfirmation));
                this.NotifyOfPropertyChange("CanSave");
            }
        }
        /// <summary>
        /// Saves without the duplicate check, once the user has seen the list of matches.
        /// </summary>
        public async Task ConfirmSave()
        {
            await SaveChanges(true);
        }

        public void CancelSave()
        {
            ShowSaveConfirmation = false;
        }

        /// <summary>
        /// An unconfirmed save asks _findSuspectedDuplicates first; any match fills Duplicates,
        /// shows the confirmation and stops. A confirmed save, or one with no matches, awaits the
        /// save callback and then hides the confirmation. If the callback throws, the confirmation
        /// flag keeps its value.
        /// </summary>
        private async Task SaveChanges(bool confirmed)
        {
            if (!confirmed)
            {
                var competitors = _findSuspectedDuplicates(CompetitorId, CompetitorName);
                if (competitors.Any())
                { 
                    // Cleared first so matches from an earlier attempt are replaced rather than
                    // added to.
                    Duplicates.Clear();
                    Duplicates.AddRange(competitors);
                    ShowSaveConfirmation = true;
                    return;
                }
            }
            await _saveAction(this);
            ShowSaveConfirmation = false;
        }

        /// <summary>
        /// Needs a non-blank name, a group when the groups panel is shown, and no open save
        /// confirmation. Example: two groups with none selected gives false even when a name is
        /// entered.
        /// </summary>
        public bool CanSave => !string.IsNullOrWhiteSpace( CompetitorName) 
                               && (!ShowGroupsPanel || SelectedGroup != null) 
                               && !ShowSaveConfirmation;

        public bool ShowDeleteConfirmation
        {
            get => this._showDeleteConfirmation;
            set
            {
                this.Set(ref this._showDeleteConfirmation, value, nameof(ShowDeleteConfirmation));
                this.NotifyOfPropertyChange("CanDelete");
            }
        }
        public async Task ConfirmDelete()
        {
            await DeleteCompetitor(true);
        }

        public void CancelDelete()
        {
            ShowDeleteConfirmation = false;
        }

        /// <summary>
        /// Delete takes two steps: the first call only shows the confirmation, and ConfirmDelete
        /// then runs the callback and hides it. A callback that throws leaves the confirmation
        /// shown.
        /// </summary>
        private async Task DeleteCompetitor(bool confirmed)
        {
            if (!confirmed)
            {
                ShowDeleteConfirmation = true;
                return;
            }
            await _deleteAction(this);
            ShowDeleteConfirmation = false;
        }

        public bool CanDelete
        {
            get => this._canDelete;
            set => this.Set(ref this._canDelete, value, nameof(CanDelete));
        }

        public bool ShowDelete
        {
            get => this._showDelete;
            set => this.Set(ref this._showDelete, value, nameof(ShowDelete));
        }
        

        public bool HireTxPanel
        {
            get => _hireTxPanel;
            set => Set(ref _hireTxPanel, value, nameof(HireTxPanel));
        }

        /// <summary>
        /// HireTxHeader depends on this: with personal transponders allowed the field reads "Hire
        /// transponder", otherwise just "Transponder".
        /// </summary>
        public bool ShowPersonalTxPanel
        {
            get => _showPersonalTxPanel;
            set
            {
                this.Set(ref _showPersonalTxPanel, value, nameof(ShowPersonalTxPanel));
                NotifyOfPropertyChange(nameof(HireTxHeader));
            }
        }

        public bool ShowAdditionalTxpsPanel
        {
            get => _showAdditionalTxpsPanel;
            set => Set(ref _showAdditionalTxpsPanel, value, nameof(ShowAdditionalTxpsPanel));
        }

        public IObservableCollection<AdditionalTransponderInfo> AdditionalTransponders { get; }

        public bool ShowAdditionalTransponders
        {
            get => _showAdditionalTransponders;
            set => Set(ref _showAdditionalTransponders, value, nameof(ShowAdditionalTransponders));
        }

        /// <summary>
        /// Appends a blank transponder entry and makes the list visible, since the list starts
        /// hidden when the competitor had none.
        /// </summary>
        public void AddAdditionalTransponder()
        {
            AdditionalTransponders.Add(new AdditionalTransponderInfo());
            ShowAdditionalTransponders = true;
        }

        public bool ShowNovicePanel => IsOwnerDriver;

        public bool IsNovice
        {
            get => _isNovice;
            set
            {
                this.Set(ref _isNovice, value, nameof(IsNovice));
                NotifyOfPropertyChange(nameof(FormattedSubClass));
            }
        }

        public string TeamNameHeader => IsOwnerDriver ? "Entrant" : "Team name";

        public string TeamName
        {
            get => _teamName;
            set => Set(ref _teamName, value, nameof(TeamName));
        }

        public bool ShowTeamNamePanel => IsOwnerDriver || IsTeamEvent;

        public string ChassisMake
        {
            get => _chassisMake;
            set => Set(ref _chassisMake, value, nameof(ChassisMake));
        }

        public bool ShowChassisPanel => IsOwnerDriver;

        public bool ShowLicenseNumberPanel => IsOwnerDriver;

        public string EngineMake
        {
            get => _engineMake;
            set => Set(ref _engineMake, value, nameof(EngineMake));
        }

        public bool ShowEnginePanel => IsOwnerDriver;

        /// <summary>
        /// The field is written without Set, so no change is raised for IsTeamEvent itself; only
        /// the header and team-name panel properties are raised, on every assignment.
        /// </summary>
        public bool IsTeamEvent
        {
            get => this._isTeamEvent;
            set
            {
                this._isTeamEvent = value;
                NotifyOfPropertyChange(nameof(TeamNameHeader));
                NotifyOfPropertyChange(nameof(ShowTeamNamePanel));
            }
        }

        public string HireTxHeader => ShowPersonalTxPanel ? "Hire transponder" : "Transponder";

        /// <summary>
        /// Written without Set: no change is raised for IsOwnerDriver itself, but every assignment
        /// re-raises each derived panel, header and ShowNationality property that reads it.
        /// </summary>
        public bool IsOwnerDriver
        {
            get => _isOwnerDriver;
            set
            {
                this._isOwnerDriver = value;
                NotifyOfPropertyChange(nameof(TeamNameHeader));
                NotifyOfPropertyChange(nameof(ShowEnginePanel));
                NotifyOfPropertyChange(nameof(ShowChassisPanel));
                NotifyOfPropertyChange(nameof(ShowLicenseNumberPanel));             
                NotifyOfPropertyChange(nameof(ShowTeamNamePanel));
                NotifyOfPropertyChange(nameof(ShowNovicePanel));
                NotifyOfPropertyChange(nameof(ShowFlagsPanel));
                NotifyOfPropertyChange(nameof(ShowNationality));
            }
        }

        public short? RegistrationOrder
        {
            get => this._registrationOrder;
            set => this.Set(ref this._registrationOrder, value, nameof(RegistrationOrder));
        }

        public bool ShowRegistrationOrderPanel
        {
            get => this._showRegistrationOrderPanel;
            set => this.Set(ref this._showRegistrationOrderPanel, value, nameof(ShowRegistrationOrderPanel));
        }

        public bool ShowFlagsPanel => IsOwnerDriver;

        public bool IsMember
        {
            get => this._isMember;
            set
            {
                this.Set(ref _isMember, value, nameof(IsMember));
                this.NotifyOfPropertyChange(nameof(EnableMembershipStartDate));
            }
        }

        public bool ShowIsMember
        {
            get => _showIsMember;
            set => this.Set(ref _showIsMember, value, nameof(ShowIsMember));
        }

        public DateTime? MembershipStartDate
        {
            get => _membershipStartDate;
            set => this.Set(ref _membershipStartDate, value, nameof(MembershipStartDate));
        }

        /// <summary>
        /// Editable only for members whose entry was not imported; the IsMember and WasImported
        /// setters both raise it.
        /// </summary>
        public bool EnableMembershipStartDate => IsMember && !WasImported;

        public bool IsLateEntry
        {
            get => this._isLateEntry;
            set => this.Set(ref _isLateEntry, value, nameof(IsLateEntry));
        }

        public bool FocusNumber
        {
            get => _focusNumber;
            set => this.Set(ref _focusNumber, value, nameof(FocusNumber));
        }

        public bool FocusName
        {
            get => _focusName;
            set => this.Set(ref _focusName, value, nameof(FocusName));
        }

        public string LicenseNumber
        {
            get => this._licenseNumber;
            set => Set(ref _licenseNumber, value, nameof(LicenseNumber));
        }

        public string ThirdPartyId
        {
            get => this._thirdPartyId;
            set => Set(ref _thirdPartyId, value, nameof(ThirdPartyId));
        }

        public string GlobalPrivenexId
        {
            get => _globalPrivenexId;
            set
            {
                Set(ref _globalPrivenexId, value, nameof(GlobalPrivenexId));
                NotifyOfPropertyChange(nameof(ShowGlobalPrivenexId));
            }
        }

        /// <summary>
        /// Hidden while the id is null or whitespace; the GlobalPrivenexId setter raises it.
        /// </summary>
        public bool ShowGlobalPrivenexId => !string.IsNullOrWhiteSpace(GlobalPrivenexId);

        public string ExternalId
        {
            get => _externalId;
            set => Set(ref _externalId, value, nameof(ExternalId));
        }

        public bool WasImported
        {
            get => _wasImported;
            set
            {
                Set(ref _wasImported, value, nameof(WasImported));
                NotifyOfPropertyChange(nameof(EnableMembershipStartDate));
            }
        }

        public bool ShowExternalIdPanel
        {
            get => _showExternalIdPanel;
            set => Set(ref _showExternalIdPanel, value, nameof(ShowExternalIdPanel));
        }

        /// <summary>
        /// Merge goes straight to the callback, with no confirmation step in this class.
        /// </summary>
        public async Task MergeCompetitor()
        {
            await _mergeAction(this);
        }

        /// <summary>
        /// False for a new entry or when no championship, or none inside it, is set; otherwise it
        /// follows Championship.IsVisible. The id setters raise it, so it updates whenever
        /// RefreshCompetitor runs.
        /// </summary>
        public bool ShowMergeCompetitor
        {
            get
            {
                if (IsNew)
                {
                    return false;
                }
                if (_championship?.Championship == null)
                {
                    return false;
                }
                return _championship.Championship.IsVisible;
            }
        }
       
    }
}
