/*
 * Backs a side flyout for editing one competitor in a live timing session, loading its details
 * from the timing service and sending each change back through that service. Show must run first,
 * because it stores the event, session, competitor and kart-list state that every setter,
 * validation check and action reads. Name, number and team-driver edits are debounced through
 * per-key timers and saved without an Apply step. Kart change, kart or transponder unassignment,
 * lap adjustment, status and tyre changes, and removal from the grid are explicit actions that
 * close the flyout when the service reports success. Closing the flyout clears the loaded laps.
 */
using ObriNo.Core.Enums;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Timing;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Also serves as the IDataErrorInfo source for NewKartNumber, so validation text comes from
    /// the indexer below rather than from exceptions.
    /// </summary>
    public class EditLiveCompetitorFlyoutViewModel : FlyoutBaseViewModel, IEditLiveCompetitorFlyoutViewModel, IDataErrorInfo
    {
        #region Fields

        private readonly ILogger _logger;
        /// <summary>
        /// Holds one debounce timer per key, created on first use and reused afterwards.
        /// </summary>
        private readonly Dictionary<string, Timer> _timers = new Dictionary<string, Timer>();
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Holds kart numbers from the transponder map, each paired with a flag; a true flag
        /// triggers the already-running warning and the lap-merge notice.
        /// </summary>
        private List<Tuple<string, bool>> _availableTxKarts;
        /// <summary>
        /// Holds the kart ids that may be assigned when the transponder map is not used; both
        /// CanApplyKartChange and the indexer test resolved ids against it.
        /// </summary>
        private List<int> _availableKartIds;
        private string _classHeading;
        private string _className;
        private string _competitorName;
        private string _competitorNumber;
        private string _currentKartNumber;
        private string _error;
        private int _eventCompetitorId;
        private int _eventId;
        private string _kartChangeWarning;
        private int? _kartId;
        private short? _lapAdjustment;
        /// <summary>
        /// Holds the kart id resolved from NewKartNumber, or from SelectNewKart when several karts
        /// share a number; it stays null until exactly one kart is chosen.
        /// </summary>
        private int? _newKartId;
        private string _newKartNumber;
        /// <summary>
        /// Holds the last name, number, status and tyre known to be saved, so the save methods can
        /// skip values that have not changed.
        /// </summary>
        private string _originalName;
        private string _originalNumber;
        private string _originalStatus;
        private TyreTypeInfo _originalTyre;
        private int _raceCompetitorId;
        private string _selectedStatuse;
        private TyreTypeInfo _selectedTyreType;
        private int _sessionId;
        private bool _showCompetitorNumberPanel;
        private bool _showIgnoreKart;
        private bool _showKartAssignment;
        private bool _showTransponderUnassignment;
        private bool _showTyreTypes;
        private TimeStampPrecisionInfo _timestampPrecision;
        private bool _isImported;
        private int _transponderNumber;
        private bool _useTxMap;
        private bool _showTeamDrivers;
        private bool _showPossibleKarts;
        private bool _showUnassignConfirmation;
        private bool _unassignLaps;

        #endregion

        #region Constructors

        public EditLiveCompetitorFlyoutViewModel(ITimingServiceClient timingServiceClient, ILogger logger)
            : base("EditCompetitor", "Edit Competitor", MahApps.Metro.Controls.Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            _logger = logger;
            // The tyre choices are a fixed set of four and are not loaded from the service.
            TyreTypes = new BindableCollection<TyreTypeInfo>(new[] { TyreTypeInfo.Unknown, TyreTypeInfo.Prime, TyreTypeInfo.Option, TyreTypeInfo.Wet });
            TeamDrivers = new BindableCollection<CheckedSelectionItem<string>>();
            // The laps view model shares the same service client and is filled by Show once the
            // competitor is known.
            CompetitorLaps = new CompetitorLapsViewModel(timingServiceClient);
        }

        #endregion

        #region Props
        public IObservableCollection<TyreTypeInfo> TyreTypes { get; }

        public TyreTypeInfo SelectedTyreType
        {
            get { return _selectedTyreType; }
            set { Set(ref _selectedTyreType, value); }
        }

        public bool ShowTyreTypes
        {
            get { return _showTyreTypes; }
            set { Set(ref _showTyreTypes, value); }
        }
        public IObservableCollection<CheckedSelectionItem<string>> TeamDrivers { get; }

        public bool ShowTeamDrivers
        {
            get { return _showTeamDrivers; }
            set { Set(ref _showTeamDrivers, value); }
        }

        public CompetitorLapsViewModel CompetitorLaps { get; }


        public string ClassHeading
        {
            get { return _classHeading; }
            set { Set(ref _classHeading, value); }
        }

        public bool ShowCompetitorNumberPanel
        {
            get { return _showCompetitorNumberPanel; }
            set { Set(ref _showCompetitorNumberPanel, value); }
        }

        public string CurrentKartNumber
        {
            get { return _currentKartNumber; }
            set { Set(ref _currentKartNumber, value); }
        }

        public string KartChangeWarning
        {
            get { return _kartChangeWarning; }
            set { Set(ref _kartChangeWarning, value); }
        }

        public string NewKartNumber
        {
            get { return _newKartNumber; }
            set
            {
                // The warning is cleared before each new value so that a warning for a previously
                // typed kart does not linger.
                KartChangeWarning = string.Empty;
                Set(ref _newKartNumber, value);
                if (_useTxMap)
                {
                    // An exact, case-sensitive match on the kart number; a matching entry whose
                    // flag is true means that kart is already running.
                    var kart = _availableTxKarts.FirstOrDefault(x => x.Item1 == NewKartNumber);
                    if (kart != null && kart.Item2)
                    {
                        KartChangeWarning = "WARNING: Kart is already running - clicking Apply will merge laps for both karts";
                    }
                }
                else
                {
                    // Matching is case-insensitive here. For example, if "7" matches karts in two
                    // different classes, no id is chosen, both karts are listed and the list is
                    // shown until SelectNewKart picks one.
                    var possibleKarts = Karts.Where(x => x.Number.Equals(value, StringComparison.OrdinalIgnoreCase)).ToList();

                    PossibleKarts.Clear();
                    if (possibleKarts.Count == 0)
                    {
                        _newKartId = null;
                    }
                    else if (possibleKarts.Count == 1)
                    {
                        _newKartId = possibleKarts[0].KartId;
                    }
                    else
                    {
                        _newKartId = null;
                        PossibleKarts.AddRange(possibleKarts);
                    }

                    ShowPossibleKarts = possibleKarts.Count > 1;
                }
                // CanApplyKartChange depends on the resolved id and the number, so its state is
                // raised again after every edit.
                NotifyOfPropertyChange(nameof(CanApplyKartChange));
            }
        }

        public IObservableCollection<KartViewModel> PossibleKarts { get; }
        /// <summary>
        /// Marks only the chosen kart as allocated and clears the flag on the others, then resolves
        /// the id from it. Raising NewKartNumber makes its validation text be read again, so the
        /// select-a-kart message goes away.
        /// </summary>
        public void SelectNewKart(KartViewModel kart)
        {
            foreach (var possibleKart in PossibleKarts)
            {
                if (possibleKart.KartId == kart.KartId)
                {
                    possibleKart.Allocated = true;
                    _newKartId = possibleKart.KartId;
                }
                else
                {
                    possibleKart.Allocated = false;
                }
            }
            NotifyOfPropertyChange(nameof(NewKartNumber));
            NotifyOfPropertyChange(nameof(CanApplyKartChange));
        }
        public bool ShowPossibleKarts
        {
            get { return _showPossibleKarts; }
            set { Set(ref _showPossibleKarts, value); }
        }

        public string CompetitorName
        {
            get { return _competitorName; }
            set
            {
                // Only a real change to a non-blank value schedules a save; a blank name is never
                // sent. Rapid typing collapses into one save made 500 ms after the last keystroke.
                if (Set(ref _competitorName, value) && !string.IsNullOrWhiteSpace(value))
                {
                    Delay(nameof(CompetitorName), 500, async () => await UpdateCompetitorNameAndNumber());
                }
            }
        }

        /// <summary>
        /// Imported competitors cannot be renamed. Because this value is computed, Show raises its
        /// change notice by hand.
        /// </summary>
        public bool EnableCompetitorName { get { return !_isImported; } }

        public string CompetitorNumber
        {
            get { return _competitorNumber; }
            set
            {
                // Uses the same debounced save as the name, under its own timer key, so name and
                // number edits restart separate countdowns.
                if (Set(ref _competitorNumber, value) && !string.IsNullOrWhiteSpace(value))
                {
                    Delay(nameof(CompetitorNumber), 500, async () => await UpdateCompetitorNameAndNumber());
                }
            }
        }

        public int TransponderNumber
        {
            get { return _transponderNumber; }
            set { Set(ref _transponderNumber, value); }
        }

        public IObservableCollection<RaceClassInfo> Classes { get; }

        public string ClassName
        {
            get { return _className; }
            set { Set(ref _className, value); }
        }

        public IObservableCollection<KartViewModel> Karts { get; }

        public bool ShowIgnoreKart
        {
            get { return _showIgnoreKart; }
            set { Set(ref _showIgnoreKart, value); }
        }

        public short? LapAdjustment
        {
            get { return _lapAdjustment; }
            set { Set(ref _lapAdjustment, value); }
        }

        public bool CanApplyKartChange
        {
            get
            {
                // In transponder-map mode, the number only has to appear in the map list, whether
                // or not that kart is running. Otherwise, the number must have resolved to exactly
                // one id that is in the available list.
                return !string.IsNullOrWhiteSpace(NewKartNumber) &&
                    ((_useTxMap && _availableTxKarts.Any(x => x.Item1 == NewKartNumber)) ||
                    (!_useTxMap && _newKartId.HasValue && _availableKartIds.Contains(_newKartId.Value)));
            }
        }

        public IObservableCollection<string> Statuses { get; }

        public string SelectedStatuse
        {
            get { return _selectedStatuse; }
            set { Set(ref _selectedStatuse, value); }
        }

        public bool ShowKartAssignment
        {
            get { return _showKartAssignment; }
            set { Set(ref _showKartAssignment, value); }
        }

        public bool ShowTransponderUnassignment
        {
            get { return _showTransponderUnassignment; }
            set { Set(ref _showTransponderUnassignment, value); }
        }

        public string this[string columnName]
        {
            get
            {
                // Only NewKartNumber is validated, and a blank number produces no message.
                if (columnName == nameof(NewKartNumber) && !string.IsNullOrWhiteSpace(NewKartNumber))
                {
                    if (_useTxMap)
                    {
                        // All is true when no map entry has this number, and in that case the kart
                        // is reported as not available.
                        bool kartFound = _availableTxKarts.All(x => x.Item1 != NewKartNumber);
                        if (kartFound)
                        {
                            return $"Kart {NewKartNumber} is not available";
                        }
                    }
                    else
                    {
                        // With no resolved id, several candidates mean the user still has to
                        // choose one; no candidates at all means the number is unknown.
                        if (!_newKartId.HasValue)
                        {
                            if (PossibleKarts.Count > 1)
                            {
                                return "Please select kart to use";
                            }
                            else
                            {
                                return $"Kart {NewKartNumber} is not available";
                            }
                        }

                        if (!_availableKartIds.Contains(_newKartId.Value))
                        {
                            return $"Kart {NewKartNumber} is not available";
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Holds the last service error from a name, number or kart change, shown to the user; the
        /// name and number save clears it before each attempt.
        /// </summary>
        public string Error
        {
            get { return _error; }
            set
            {
                Set(ref _error, value);
            }
        }

        #endregion

        #region Methods

        public async Task Show(int eventId, int sessionId, int eventCompetitorId, int raceCompetitorId, string kartNumber, int? kartId,
            bool showTyres, TyreTypeInfo currentTyre, bool useTxMap, List<Tuple<string, bool>> availableTxKarts, List<int> availableKartIds,
            TimeStampPrecisionInfo timestampPrecision, EventCompetitorType eventCompetitorType, bool isImported)
        {
            _eventId = eventId;
            _sessionId = sessionId;
            _eventCompetitorId = eventCompetitorId;
            _raceCompetitorId = raceCompetitorId;
            _useTxMap = useTxMap;
            _availableTxKarts = availableTxKarts;
            _availableKartIds = availableKartIds;
            _kartId = kartId;
            _timestampPrecision = timestampPrecision;
            _isImported = isImported;
            // The setters below read the fields assigned above, so those fields must be set before
            // the properties are reset.
            NotifyOfPropertyChange(nameof(EnableCompetitorName));

            // Blank originals are in place before the fields are reset, so the earlier
            // competitor's values cannot be compared against the new competitor.
            _originalNumber = string.Empty;
            _originalName = string.Empty;

            // Setting the name and number to empty schedules no save, because blank values are skipped.
            // Setting NewKartNumber to empty runs its setter against the new competitor's kart
            // lists, which are assigned just above.
            CompetitorName = string.Empty;
            CompetitorNumber = string.Empty;
            NewKartNumber = string.Empty;
            Karts.Clear();
            SelectedStatuse = null;
            IsOpen = true;
            ShowUnassignConfirmation = false;

            // Drivers from the previous competitor are dropped; the list is filled again only if
            // the competitor lookup succeeds.
            TeamDrivers.Clear();
            ShowTeamDrivers = eventCompetitorType == EventCompetitorType.Team;

            try
            {
                ShowTyreTypes = showTyres;
                _originalTyre = currentTyre;
                SelectedTyreType = currentTyre;

                // A kart number marks a kart-based competitor, so the class label changes to "Kart
                // type" and the competitor-number panel is hidden.
                ClassHeading = string.IsNullOrWhiteSpace(kartNumber) ? "Class" : "Kart type";
                ShowCompetitorNumberPanel = string.IsNullOrWhiteSpace(kartNumber);

                // Classes are loaded before the competitor, because ClassName is looked up in this
                // collection by class id.
                GetRaceClassesArgs.Response classesResponse = await _timingServiceClient.GetRaceClasses(false);
                if (classesResponse.Success)
                {
                    Classes.Clear();
                    Classes.AddRange(classesResponse.Classes);
                }

                GetRaceCompetitorArgs.Response response = await _timingServiceClient.GetRaceCompetitor(raceCompetitorId);
                if (response.Success)
                {
                    CompetitorInfo compInfo = response.Competitor;
                    // The originals are stored before the setters run. The debounced save those
                    // setters schedule then finds nothing changed and returns without calling the
                    // service.
                    _originalNumber = compInfo.Number;
                    _originalName = compInfo.Name;

                    CompetitorNumber = compInfo.Number;
                    CompetitorName = compInfo.Name;

                    // Gives an empty class name if the class id is not among the loaded classes,
                    // and appends the subclass in brackets when there is one.
                    ClassName = FormatClass(Classes.FirstOrDefault(c => c.RaceClassId == compInfo.RaceClassId), compInfo.SubClass);
                    LapAdjustment = response.LapAdjustment;

                    ShowIgnoreKart = _kartId.HasValue && compInfo.IsKartCompetitor;
                    // A temporary transponder takes precedence, then a positive hire transponder,
                    // then the personal one. For example, with no temporary transponder, hire 0
                    // and personal 1234, the result is 1234.
                    TransponderNumber = response.TempTransponder ?? (compInfo.HireTransponder > 0 ? compInfo.HireTransponder : compInfo.PersonalTransponder);
                    // Saved driver names are comma-separated, and empty entries are dropped, so
                    // "A,,B" gives A and B. Each driver is ticked only if its name matches
                    // exactly.
                    var selectedDrivers = response.TeamDriverName.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    TeamDrivers.AddRange(compInfo.TeamDrivers.Select(x => new CheckedSelectionItem<string>
                    {
                        Name = x,
                        Selected = selectedDrivers.Contains(x),
                        SelectedChanged = selected => OnTeamDriverSelectionChanged(x, selected)
                    }));
                }

                var competitorStatus = await _timingServiceClient.GetCompetitorStatus(raceCompetitorId);
                if (competitorStatus.Success)
                {
                    // The loaded status becomes the baseline that ApplyStatus compares against.
                    _originalStatus = competitorStatus.Status;
                    SelectedStatuse = competitorStatus.Status;
                }

                // Kart Change

                ShowKartAssignment = false;

                // The kart section is set up only for kart-based competitors and stays hidden
                // otherwise.
                if (!string.IsNullOrWhiteSpace(kartNumber))
                {
                    if (!useTxMap)
                    {
                        var karts = await _timingServiceClient.GetKarts(false, false);
                        if (karts.Success)
                        {
                            Karts.AddRange(karts.Karts.Select(k => new KartViewModel
                            {
                                KartId = k.KartId,
                                RaceClassId = k.RaceClassId,
                                Number = k.Number,
                                Name = k.Name,
                                NumberBgColour = k.NumberBgColour,
                                NumberFgColour = k.NumberFgColour,
                            }));
                        }

                        // Shows the number only if it exists in the loaded kart list; otherwise
                        // the fallback text is displayed.
                        CurrentKartNumber = Karts.Where(k => k.Number == kartNumber).Select(k => k.Number).FirstOrDefault() ?? "No kart assigned";
                        ShowKartAssignment = Karts.Any();
                    }
                    else
                    {
                        CurrentKartNumber = kartNumber;
                        ShowKartAssignment = true;
                    }
                }

                // Transponder unassignment is offered exactly when kart assignment is not.
                ShowTransponderUnassignment = !ShowKartAssignment;

                await CompetitorLaps.Initialize(sessionId, raceCompetitorId, _timestampPrecision);
            }
            catch (Exception e)
            {
                // Any failure while loading is logged, and the flyout stays open with whatever was
                // filled in before the failure.
                _logger.Error("Error intializing EditLiveCompetitorFlyout", e);
            }
        }

        /// <summary>
        /// Acts as a single choice: ticking one driver unticks all the others. Unticking only
        /// schedules a save, which then sends whichever drivers remain ticked.
        /// </summary>
        private void OnTeamDriverSelectionChanged(string name, bool selected)
        {
            if (selected)
            {
                foreach (var driver in TeamDrivers.Where(x => x.Name != name))
                {
                    driver.Selected = false;
                }
            }

            Delay(nameof(TeamDrivers), 500, async () => await SaveTeamDrivers());
        }

        private string FormatClass(RaceClassInfo classInfo, string subClass)
        {
            if (classInfo == null)
            {
                return string.Empty;
            }
            return string.IsNullOrWhiteSpace(subClass) ? classInfo.Name : $"{classInfo.Name} ({subClass})";
        }

        public async Task SaveTeamDrivers()
        {
            try
            {
                // Sends the ticked names; an empty array is sent when none are ticked.
                var selectedDrivers = TeamDrivers.Where(d => d.Selected).Select(d => d.Name).ToArray();
                var response = await _timingServiceClient.SetTeamDriver(_sessionId, _raceCompetitorId, selectedDrivers);
                if (response.Success)
                {
                    Close();
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        public async Task RemoveCompetitor()
        {
            try
            {
                var response = await _timingServiceClient.RemoveCompetitorFromGrid(_sessionId, _raceCompetitorId);
                if (response.Success)
                {
                    Close();
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        public async Task IgnoreKart()
        {
            try
            {
                // Without a current kart id there is nothing to ignore, and no call is made.
                if (!_kartId.HasValue)
                {
                    return;
                }

                var response = await _timingServiceClient.IgnoreKart(_sessionId, _kartId.Value);
                if (response.Success)
                {
                    IsOpen = false;
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        public async Task UpdateCompetitorNameAndNumber()
        {
            // Skips the call when neither value differs from the last saved pair, which is the
            // case right after Show loads the competitor.
            if (CompetitorName == _originalName && CompetitorNumber == _originalNumber)
            {
                return;
            }

            Error = string.Empty;

            // The values are copied before the await, so the originals record exactly what was
            // sent even if the user keeps typing during the call.
            var number = CompetitorNumber;
            var name = CompetitorName;

            var response = await _timingServiceClient.UpdateCompetitor(_eventId, _eventCompetitorId, name, _raceCompetitorId, number);
            if (response.Success)
            {
                _originalNumber = number;
                _originalName = name;
                // Refresh the registered competitor, so that if the registration was made through promotion it records the correct result
                _eventCompetitorId = response.EventCompetitorId;
            }
            else
            {
                _logger.WarnFormat("Error updating competitor {0} ({1} {2}). {3}", _eventCompetitorId, number, name, response.Error);
                Error = response.Error;
            }
        }

        /// <summary>
        /// Only the Return key triggers a kart change, and only when the change would currently be
        /// allowed.
        /// </summary>
        public async Task NewKartNumberKeypress(KeyEventArgs keyArgs)
        {
            if (keyArgs.Key == Key.Return)
            {
                if (CanApplyKartChange)
                {
                    await ApplyKartChange();
                }
            }
        }


        public bool ShowUnassignConfirmation
        {
            get { return _showUnassignConfirmation; }
            set { Set(ref _showUnassignConfirmation, value); }
        }

        public bool UnassignLaps
        {
            get { return _unassignLaps; }
            set { Set(ref _unassignLaps, value); }
        }

        /// <summary>
        /// Only shows the confirmation. The laps choice is reset to false each time, so an earlier
        /// choice is not carried over.
        /// </summary>
        public void UnassignKart()
        {
            ShowUnassignConfirmation = true;
            UnassignLaps = false;

        }

        public async Task ConfirmUnassignKart()
        {
            try
            {
                // UnassignLaps decides whether the kart's laps go with it; that meaning is taken
                // from the flag's name as passed to the service.
                var unassignResponse = await _timingServiceClient.UnassignKart(_sessionId, _raceCompetitorId, UnassignLaps);
                if (unassignResponse.Success)
                {
                    Close();
                }
                else
                {
                    // A failure message, or an exception's message, appears in the kart warning
                    // area rather than in Error.
                    KartChangeWarning = unassignResponse.Error;
                }
            }
            catch (Exception ex)
            {
                KartChangeWarning = ex.Message;
            }

            // The confirmation is hidden after either outcome.
            ShowUnassignConfirmation = false;
        }

        public void CancelUnassignKart()
        {
            ShowUnassignConfirmation = false;
        }

        public async Task ApplyKartChange()
        {
            // The validation message is reused as the guard. For a non-blank number in list mode,
            // an empty message means an id was resolved and is in the available list.
            if (!string.IsNullOrEmpty(this[nameof(NewKartNumber)]))
            {
                return;
            }

            ICommandResponse response;
            // Map mode assigns by kart number, and list mode assigns by the resolved id.
            // Exceptions from either call are not caught in this method.
            if (_useTxMap)
            {
                response = await _timingServiceClient.AssignKartFromTxMap(_sessionId, _raceCompetitorId, NewKartNumber);
            }
            else
            {
                response = await _timingServiceClient.AssignKart(_sessionId, _raceCompetitorId, _newKartId.Value, false);
            }

            if (response.Success)
            {
                Close();
            }
            else
            {
                Error = response.Error;
            }
        }

        public async Task ApplyLapAdjustmentChange()
        {
            try
            {
                // A cleared adjustment is sent as zero.
                var response = await _timingServiceClient.UpdateLapAdjustment(_raceCompetitorId, LapAdjustment.GetValueOrDefault());
                if (response.Success)
                {
                    Close();
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        /// <summary>
        /// Status and tyre are each sent only if changed, and independently of each other. The
        /// flyout closes if either call succeeds; for example, a failed status call followed by a
        /// successful tyre call still closes it.
        /// </summary>
        public async Task ApplyStatus()
        {
            bool success = false;

            if (SelectedStatuse != _originalStatus)
            {
                try
                {
                    var statusResponse = await _timingServiceClient.SetCompetitorStatus(_raceCompetitorId, SelectedStatuse);
                    if (statusResponse.Success)
                    {
                        success = true;
                    }
                }
                catch (Exception)
                {
                    // Do nothing
                }
            }

            if (SelectedTyreType != _originalTyre)
            {
                try
                {
                    var tyreResponse = await _timingServiceClient.RegisterTyres(_sessionId, _eventCompetitorId, SelectedTyreType, null);
                    if (tyreResponse.Success)
                    {
                        success = true;
                    }
                }
                catch (Exception)
                {
                    // Do nothing
                }
            }

            if (success)
            {
                Close();
            }
        }

        public async Task UnassignTransponder()
        {
            try
            {
                // Unassigns the transponder shown in the flyout, which is the temporary, hire or
                // personal one chosen in Show.
                var response = await _timingServiceClient.UnassignTransponder(_sessionId, _raceCompetitorId, TransponderNumber);
                if (response.Success)
                {
                    Close();
                }
            }
            catch (Exception)
            {
                // Do nothing
            }
        }

        public void IgnoreBestLap()
        {
            try
            {
                // Marks the best lap as ignored on its view model, if there is one, and closes the
                // flyout either way.
                LapViewModel bestLap = CompetitorLaps.BestLap;
                if (bestLap != null)
                {
                    bestLap.Status = LapStatus.Ignored;
                }
                Close();
            }
            catch (Exception)
            {
                // Do nothing
            }

        }

        private void Close()
        {
            IsOpen = false;
        }

        /// <summary>
        /// Closing by any route, including the service-driven closes above, clears the loaded laps,
        /// so reopening always reloads them in Show.
        /// </summary>
        protected override void IsOpenChanged(bool isOpen)
        {
            base.IsOpenChanged(isOpen);

            if (!isOpen)
            {
                CompetitorLaps.Clear();
            }
        }

        /// <summary>
        /// Debounces by key. The delay and action given on the first call for a key are kept, and
        /// later calls only restart the countdown. For example, edits at 0, 200 and 400 ms cause a
        /// single run at 900 ms.
        /// </summary>
        private void Delay(string key, double delay, Action action)
        {
            Timer timer;
            if (!_timers.TryGetValue(key, out timer))
            {
                // With AutoReset off, each start fires once. The action runs on a timer thread,
                // not on the UI thread.
                timer = new Timer(delay)
                {
                    AutoReset = false
                };
                timer.Elapsed += (sender, args) => action();
                _timers[key] = timer;
            }

            // Stopping before starting resets the countdown instead of letting an earlier start
            // fire.
            timer.Stop();
            timer.Start();
        }

        #endregion
    }
}
