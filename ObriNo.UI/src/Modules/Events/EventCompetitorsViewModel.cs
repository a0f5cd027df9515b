/*
 * Drives the competitor screen for one event. It loads the event settings, builds the list of
 * championships in `Classes`, and fills the competitor grid for the selected entry. It then keeps
 * that grid in step with notifications from the timing service. `Initialize` must run first: it
 * resets the panels, replaces the service subscriptions and calls `LoadData`, which picks the
 * first class. Picking a class clears the grid and starts `LoadCompetitors`, which fills both
 * `_competitorList` and the `_competitors` lookup. Edits go to the service through the detail pane
 * and the row callbacks. The grid itself changes only through loading and the notification
 * handlers, never directly from the save methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNo.UI.Modules.Events.Flyouts;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Command.Reports;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;

namespace ObriNo.UI.Modules.Events
{
  /// <summary>
  /// `Dispose` releases the service subscriptions that `Initialize` creates.
  /// </summary>
  public class EventCompetitorsViewModel : ScreenEx, IDisposable
  {
    /// <summary>
    /// Starts at 0, and `Initialize` returns early for the id already loaded, so calling
    /// `Initialize(0)` on a new instance loads nothing.
    /// </summary>
    private int _eventId;
    private EventSettingsInfo _eventSettings;
    /// <summary>
    /// Holds the `TransponderId` of every transponder with `LongNumber` above zero. It stays empty
    /// until `LoadData` succeeds and feeds `ValidateTransponders` and `ShowAllocateTransponders`.
    /// </summary>
    private IEnumerable<int> _hireTransponderNumbers = Enumerable.Empty<int>();
    private readonly ITimingServiceClient _timingServiceClient;
    private string _competitorCount;
    private ChampionshipViewModel _selectedClass;
    private CompetitorListViewModel _selectedCompetitor;
    /// <summary>
    /// One timer per key for `Delay`, kept and restarted rather than recreated, so repeated calls
    /// with the same key fire only once.
    /// </summary>
    private readonly Dictionary<string, System.Timers.Timer> _timers = new Dictionary<string, System.Timers.Timer>();
    private readonly IDispatcherScheduler _dispatcherScheduler;
    /// <summary>
    /// Competitors of the current load, keyed by `CompetitorId` rather than `EventCompetitorId`; it
    /// is null until the first successful `LoadCompetitors`.
    /// </summary>
    private Dictionary<int, EventCompetitorInfo> _competitors;
    /// <summary>
    /// Backing collection for the `Competitors` view; rows are read from it directly, but changes
    /// to shown rows go through the view.
    /// </summary>
    private readonly BindableCollection<CompetitorListViewModel> _competitorList;
    private readonly List<IDisposable> _timingSubscriptions = new List<IDisposable>();
    private readonly IPrintOptionsFlyoutViewModel _printOptionsFlyout;
    private readonly IMergeCompetitorFlyoutViewModel _mergeCompetitorFlyout;
    private readonly IResyncCompetitorsFlyoutViewModel _resyncCompetitorsFlyout;
    private readonly IMessenger _messenger;
    private readonly ILogger _logger;
    private string _totalCompetitorCount;
    private IEnumerable<CompetitorGroupInfo> _competitorGroups;
    private bool _showCompetitorAddedToHeatsPanel;
    private string _competitorAddedToHeatsMessage;
    /// <summary>
    /// Set while `SaveCompetitor` or `DeleteCompetitor` runs, so a second save or delete started
    /// meanwhile returns without calling the service.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Number offered for the next new competitor, derived in `SaveCompetitor` after a successful
    /// save.
    /// </summary>
    private string _nextNumber;
    private bool _showClassColumn;
    private bool _allowSort;
    private bool _showAllocateTransponders;
    private bool _showAllocateTransponderPanel;
    private int _firstTransponderNumber;
    private string _missingTransponders;
    private bool _sequentialAssignment;
    private bool _correspondingAssignment;
    /// <summary>
    /// Maps each `RaceClassId` to how many karts the service lists for it, filled by `LoadData`.
    /// </summary>
    private Dictionary<int, int> _kartClasses;
    private bool _showAddCompetitor;
    private string _saveMessage;
    private SaveStatus _saveState;
    /// <summary>
    /// Group of the last successful save while its group panel was shown; new competitors start in
    /// it.
    /// </summary>
    private CompetitorGroupInfo _selectedGroup;
    private bool _showAllCompetitors;
    private bool _showCopyTransponders;
    private bool _showCopyTranspondersPanel;
    private SelectionItem<EventListInfo> _copyTranspondersFromEvent;
    private bool _showResyncCompetitors;
    private bool _canResyncCompetitors;
    private string _nameFilter;

    /// <summary>
    /// The detail pane gets this class's save, merge, delete and duplicate-check methods as
    /// callbacks. `ConductWith` ties its activation to this screen's lifecycle.
    /// </summary>
    public EventCompetitorsViewModel(ITimingServiceClient timingServiceClient, IDispatcherScheduler dispatcherScheduler, IPrintOptionsFlyoutViewModel printOptionsFlyout, IMergeCompetitorFlyoutViewModel mergeCompetitorFlyout, IResyncCompetitorsFlyoutViewModel resyncCompetitorsFlyout, IMessenger messenger, ILogger logger)
    {
      _timingServiceClient = timingServiceClient;
      _dispatcherScheduler = dispatcherScheduler;
      _printOptionsFlyout = printOptionsFlyout;
      _mergeCompetitorFlyout = mergeCompetitorFlyout;
      _resyncCompetitorsFlyout = resyncCompetitorsFlyout;
      _messenger = messenger;
      _logger = logger;

      CompetitorDetailsViewModel = new CompetitorDetailViewModel(_timingServiceClient, SaveCompetitor, MergeCompetitor, DeleteCompetitor, CheckForDuplicates);
      CompetitorDetailsViewModel.ConductWith(this);

      DisplayName = "Competitors";

      _competitorList = new BindableCollection<CompetitorListViewModel>();
      Competitors = (ListCollectionView)System.Windows.Data.CollectionViewSource.GetDefaultView(_competitorList);
      // Case-insensitive substring match on the row name. An empty or blank filter, or an item
      // that is not a competitor row, passes. For example, filter "ann" keeps "Joanne Smith".
      Competitors.Filter = (o) =>
      {
        if (string.IsNullOrWhiteSpace(NameFilter))
          return true;

        var viewModel = (o as CompetitorListViewModel);
        return viewModel == null || viewModel.Name.ToLower().Contains(NameFilter.ToLower());
      };

      // Supplies the order of rows; `SelectedClasse` assigns a new instance on each class change.
      Competitors.CustomSort = new CompetitorListViewModelSort();

      Classes = new BindableCollection<ChampionshipViewModel>();

      CopyTranspondersEventSelections = new BindableCollection<SelectionItem<EventListInfo>>();
    }

    /// <summary>
    /// Binds the view model to one event, replacing any earlier event's subscriptions, then loads
    /// data; calling it again with the same id does nothing.
    /// </summary>
    public async Task Initialize(int eventId)
    {
      if (eventId == _eventId)
        return;

      // `ViewAllCompetitors` reloads the current class through its setter; the next line writes
      // the same field and leaves it true.
      ViewAllCompetitors = true;
      ViewEnteredCompetitors = false;
      ShowCompetitorAddedToHeatsPanel = false;
      ShowAllocateTransponderPanel = false;
      ShowCopyTranspondersPanel = false;
      ShowResyncCompetitors = false; 

      _eventId = eventId;
      
      // Drops the previous event's subscriptions so its notifications stop reaching this screen.
      foreach (var subscription in _timingSubscriptions)
        subscription.Dispose();

      _timingSubscriptions.Clear();
      // Each handler runs on the dispatcher. Most streams are filtered by `_eventId`, read when
      // each message arrives. Deleted and merged competitors, database restores and promoter
      // updates are not filtered by event; their handlers check the championship or just reload.
      // `EventCompetitorsUpdated` also needs a selected class, and the all-entries item (id below
      // 1) accepts any championship list. Class updates count only for classes currently shown.
      _timingSubscriptions.AddRange(new[]
      {
        _timingServiceClient.CompetitorAdded.Where(m => m.EventId == _eventId).ObserveOn(_dispatcherScheduler).Subscribe(async c => await OnCompetitorAdded(c.EventCompetitorId)),
        _timingServiceClient.CompetitorUpdated.Where(m => m.EventId == _eventId).ObserveOn(_dispatcherScheduler).Subscribe(async x => await OnCompetitorUpdated(x)),
        _timingServiceClient.CompetitorDeleted.ObserveOn(_dispatcherScheduler).Subscribe(async x => await OnCompetitorDeleted(x)),
        _timingServiceClient.CompetitorMerged.ObserveOn(_dispatcherScheduler).Subscribe(async m => await OnCompetitorsMerged(m)),
        _timingServiceClient.CompetitorAddedToHeats.Where(m => m.EventId == _eventId).ObserveOn(_dispatcherScheduler).Subscribe(OnCompetitorAddedToHeats),
        _timingServiceClient.EventCompetitorsUpdated.Where(m => m.EventId == _eventId && SelectedClasse != null && (SelectedClasse.ChampionshipId < 1 || m.ChampionshipIds.Contains(SelectedClasse.ChampionshipId))).ObserveOn(_dispatcherScheduler).Subscribe(async m => await OnCompetitorsUpdated(m.ChampionshipIds)),
        _timingServiceClient.ChampionshipChanged.Where(m => m.EventId == _eventId).ObserveOn(_dispatcherScheduler).Subscribe(async m => await OnChampionshipChanged()),
        _timingServiceClient.RaceClassUpdated.Where(m => Classes.Any(c => c.RaceClassId == m.RaceClassId)).ObserveOn(_dispatcherScheduler).Subscribe(async m => await OnClassChanged()),
        _timingServiceClient.CompetitorGroupsChanged.Where(m => m.EventId == _eventId).ObserveOn(_dispatcherScheduler).Subscribe(async m => await OnGroupsChanged(m.RaceClassId, m.Groups)),
        _timingServiceClient.EventUpdated.Where(m => m.EventId == _eventId).ObserveOn(_dispatcherScheduler).Subscribe(async m => await ReloadEvent()),
        _timingServiceClient.DatabaseRestored.ObserveOn(_dispatcherScheduler).Subscribe(async m => await LoadData()),
        _timingServiceClient.PromoterUpdated.ObserveOn(_dispatcherScheduler).Subscribe(async x => await OnPromoterUpdated()),
      });

      // Runs after the subscriptions exist, so changes made while loading still arrive.
      await LoadData();
    }

    /// <summary>
    /// Registers the three flyouts so they can be shown while this screen is active; `OnDeactivate`
    /// unregisters the same three.
    /// </summary>
    protected override void OnActivate()
    {
      _messenger.Send(new RegisterFlyout { FlyoutViewModel = _printOptionsFlyout });
      _messenger.Send(new RegisterFlyout { FlyoutViewModel = _mergeCompetitorFlyout });
      _messenger.Send(new RegisterFlyout { FlyoutViewModel = _resyncCompetitorsFlyout });

      base.OnActivate();
    }

    protected override void OnDeactivate(bool close)
    {
      _messenger.Send(new UnregisterFlyout { FlyoutViewModel = _printOptionsFlyout });
      _messenger.Send(new UnregisterFlyout { FlyoutViewModel = _mergeCompetitorFlyout });
      _messenger.Send(new UnregisterFlyout { FlyoutViewModel = _resyncCompetitorsFlyout });

      base.OnDeactivate(close);
    }

    /// <summary>
    /// Repeats the subscription filter on the dispatcher, because the selected class may have
    /// changed since the message was filtered; any load failure is caught and ignored.
    /// </summary>
    private async Task OnCompetitorsUpdated(int[] championshipIds)
    {
      try
      {
        if (SelectedClasse == null || SelectedClasse.ChampionshipId > 0 && !championshipIds.Contains(SelectedClasse.ChampionshipId))
          return;

        await LoadCompetitors(SelectedClasse.ChampionshipId);
      }
      catch (Exception)
      {
      }
    }

    
    /// <summary>
    /// Finds the row by the new `EventCompetitorId`, falling back to `OriginalEventCompetitorId`
    /// when the message carries a changed id. It then updates the row, the `_competitors` entry,
    /// the count and the transponder flags.
    /// </summary>
    private async Task OnCompetitorUpdated(CompetitorUpdated competitorUpdated)
    {
      var viewModel = _competitorList.FirstOrDefault(c => c.EventCompetitorId == competitorUpdated.Competitor.EventCompetitorId) ?? _competitorList.FirstOrDefault(c => c.EventCompetitorId == competitorUpdated.OriginalEventCompetitorId);
      if (viewModel != null)
      {
        // Editing inside `EditItem`/`CommitEdit` lets the view re-sort and re-filter the changed
        // row.
        Competitors.EditItem(viewModel);
        viewModel.EventCompetitorId = competitorUpdated.Competitor.EventCompetitorId;
        viewModel.Number = competitorUpdated.Competitor.Number;
        viewModel.Name = competitorUpdated.Competitor.Name;
        viewModel.ResultsNickname = competitorUpdated.Competitor.ResultsNickname;
        viewModel.SetSelected(competitorUpdated.Competitor.IsRacing);
        viewModel.SubClass = competitorUpdated.Competitor.SubClass;
        viewModel.PersonalTransponder = competitorUpdated.Competitor.PersonalTransponder;
        viewModel.HireTransponder = competitorUpdated.Competitor.HireTransponder;
        viewModel.IsNovice = competitorUpdated.Competitor.IsNovice;
        viewModel.GroupCode = competitorUpdated.Competitor.GroupCode;
        Competitors.CommitEdit();
      }

      EventCompetitorInfo competitor;
      // The lookup entry holds more fields than the row, so the detail pane opens with current
      // values.
      if (_competitors != null && _competitors.TryGetValue(competitorUpdated.Competitor.CompetitorId, out competitor))
      {
        competitor.EventCompetitorId = competitorUpdated.Competitor.EventCompetitorId;
        competitor.Number = competitorUpdated.Competitor.Number;
        competitor.Name = competitorUpdated.Competitor.Name;
        competitor.TeamName = competitorUpdated.Competitor.TeamName;
        competitor.TeamDrivers = competitorUpdated.Competitor.TeamDrivers;
        competitor.ResultsNickname = competitorUpdated.Competitor.ResultsNickname;
        competitor.HideOnResults = competitorUpdated.Competitor.HideOnResults;
        competitor.IsRacing = competitorUpdated.Competitor.IsRacing;
        competitor.SubClass = competitorUpdated.Competitor.SubClass;
        competitor.PersonalTransponder = competitorUpdated.Competitor.PersonalTransponder;
        competitor.HireTransponder = competitorUpdated.Competitor.HireTransponder;
        competitor.IsNovice = competitorUpdated.Competitor.IsNovice;
        competitor.GroupCode = competitorUpdated.Competitor.GroupCode;
        competitor.RegistrationOrder = competitorUpdated.Competitor.RegistrationOrder;

        competitor.IneligibleForChampPoints = competitorUpdated.Competitor.IneligibleForChampPoints;
        competitor.IneligibleForHeatPoints = competitorUpdated.Competitor.IneligibleForHeatPoints;
        competitor.EligableForBonusPoints = competitorUpdated.Competitor.EligableForBonusPoints;
        competitor.CountryCode = competitorUpdated.Competitor.CountryCode;
        competitor.IsKartCompetitor = competitorUpdated.Competitor.IsKartCompetitor;
      }

      await UpdateCompetitorCount();
      ValidateTransponders();
    }

    /// <summary>
    /// Reloads when the deleted competitor's championship is the selected one, or when the
    /// all-entries item (negative id) is selected.
    /// </summary>
    private async Task OnCompetitorDeleted(CompetitorDeleted message)
    {
      if (SelectedClasse != null && (message.ChampionshipId == SelectedClasse.ChampionshipId || SelectedClasse.ChampionshipId < 0))
        await LoadCompetitors(SelectedClasse.ChampionshipId);
    }

    /// <summary>
    /// Only an exact championship match reloads; unlike deletion, the all-entries item is not
    /// reloaded.
    /// </summary>
    private async Task OnCompetitorsMerged(CompetitorMerged message)
    {
      if (SelectedClasse != null && message.ChampionshipId == SelectedClasse.ChampionshipId)
        await LoadCompetitors(message.ChampionshipId);
    }

    /// <summary>
    /// Shows the message only when the competitor is in the current grid; the heat numbers are
    /// joined with commas, for example "2,5".
    /// </summary>
    private void OnCompetitorAddedToHeats(CompetitorAddedToHeats msg)
    {
      if (_competitorList.Any(c => c.CompetitorId == msg.CompetitorId))
      {
        CompetitorAddedToHeatsMessage = $"{msg.CompetitorName} has been aded to heats {string.Join(",", msg.HeatNumbers)}";
        ShowCompetitorAddedToHeatsPanel = true;
      }
    }

    /// <summary>
    /// Filtering waits until typing pauses for 500 ms. The timer fires on a thread-pool thread, so
    /// `Refresh` is sent to the view's dispatcher. Three keystrokes 200 ms apart refresh once, 500
    /// ms after the last.
    /// </summary>
    public string NameFilter
    {
      get
      {
        return _nameFilter;
      }
      set
      {
        Set(ref _nameFilter, value);
        Delay("NameFilter", 500, () => Competitors.Dispatcher.BeginInvoke((Action)(() => Competitors.Refresh())));
      }
    }

    public bool AllowSort
    {
      get
      {
        return _allowSort;
      }
      set
      {
        Set(ref _allowSort, value);
      }
    }

    public bool ShowClassColumn
    {
      get
      {
        return _showClassColumn;
      }
      set
      {
        Set(ref _showClassColumn, value);
      }
    }

    public bool ShowCompetitorAddedToHeatsPanel
    {
      get
      {
        return _showCompetitorAddedToHeatsPanel;
      }
      set
      {
        Set(ref _showCompetitorAddedToHeatsPanel, value);
      }
    }

    public string CompetitorAddedToHeatsMessage
    {
      get
      {
        return _competitorAddedToHeatsMessage;
      }
      set
      {
        Set(ref _competitorAddedToHeatsMessage, value);
      }
    }

    /// <summary>
    /// Preselects the first group whose class is the selected class, or the default id if none
    /// matches. It needs `_competitorGroups`, `SelectedClasse` and `_eventSettings` already loaded.
    /// The print callback reads `options` when it runs, so choices made in the flyout apply.
    /// </summary>
    public async Task PrintAmenddeHeatGrids()
    {
      var selectedGroup = _competitorGroups.Where(g => g.RaceClass.RaceClassId == SelectedClasse.RaceClassId).Select(g => g.Id).FirstOrDefault();
      var options = new HeatGridsPrintOptionsViewModel(_eventId, _timingServiceClient, selectedGroup, _eventSettings.DefaultGridReportFormat);

      await _printOptionsFlyout.Show("Heat Grids", ReportTypeInfo.HeatGrids, true, options, async (pdf, copies) => await _timingServiceClient.Reports.PrintHeatGrids(_eventId, options.GroupId, null, pdf, copies, options.PrintAllHeats, true));
    }

    /// <summary>
    /// Fetches the new entry, stores it in `_competitors`, then updates an existing row or adds
    /// one. Rows are matched by `EventCompetitorId` first, then by `CompetitorId`, preferring rows
    /// already selected. A new row is added only when the all-entries item or the competitor's own
    /// class is selected.
    /// </summary>
    private async Task OnCompetitorAdded(int eventCompetitorId)
    {
      var details = await _timingServiceClient.GetCompetitor(eventCompetitorId);
      var competitor = details;
      if (details.Success)
      {
        if (_competitors != null)
        {
          _competitors[details.Competitor.CompetitorId] = details.Competitor;
        }

        var viewModel = _competitorList.FirstOrDefault(c => c.EventCompetitorId == eventCompetitorId) ??
                        _competitorList.OrderByDescending(c => c.Selected).FirstOrDefault(c => c.CompetitorId == competitor.Competitor.CompetitorId);
        if (viewModel != null)
        {
          Competitors.EditItem(viewModel);
          UpdateCompetitorDetailViewModel(competitor.Competitor, viewModel);
          Competitors.CommitEdit();
        }
        else if (SelectedClasse != null && (SelectedClasse.ChampionshipId < 0 || competitor.Competitor.RaceClassId == SelectedClasse.RaceClassId))
        {
          // Committing right away ends the view's add transaction, so the row is sorted and
          // filtered like the rest.
          AddCompetitorListViewModel(competitor.Competitor, _competitorGroups, true);
        }      
      }

      await UpdateCompetitorCount();
      ValidateTransponders();
    }

    /// <summary>
    /// The selected count comes from the grid at once; the total comes from the service and is left
    /// unchanged if the call fails. 12 competitors with 3 novices give "Total competitors: 12, 3
    /// novices", and with 0 novices just "Total competitors: 12".
    /// </summary>
    private async Task UpdateCompetitorCount()
    {
      CompetitorCount = $"{_competitorList.Count(c => c.Selected)} selected";
      try
      {
        var resp = await _timingServiceClient.GetEventCompetitorInfo(_eventId);
        if(resp.Success)
          TotalCompetitorCount = $"Total competitors: {resp.TotalNumberOfCompetitors}{(resp.NumberOfNovices > 0 ? $", {resp.NumberOfNovices} novices" : "")}";
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// `ReloadEvent` must come first, because `IsRental` and the class choice need `Classes`,
    /// `_eventSettings` and `_kartClasses`. Classes index 0 is the all-entries item, so the first
    /// championship is normally chosen. A rental event with only that item selects index 0, and
    /// with no items `SelectedClasse` becomes null. Failures are caught, leaving whatever was
    /// already loaded.
    /// </summary>
    private async Task LoadData()
    {
      try
      {
        await ReloadEvent();

        var res = await _timingServiceClient.GetTransponders(false);
        _hireTransponderNumbers = res.Success ? res.Transponders.Where(x => x.LongNumber > 0).Select(x => x.TransponderId).ToList() : Enumerable.Empty<int>();

        var k = await _timingServiceClient.GetKarts();
        // Counts karts per class: karts in classes 5, 5 and 7 give {5: 2, 7: 1}. A failed call
        // gives an empty map.
        _kartClasses = k.Success ? k.Karts.ToLookup(x => x.RaceClassId).ToDictionary(x => x.Key, x => x.Count()) : new Dictionary<int, int>();

        await Task.Delay(160);
        SelectedClasse = Classes.Skip(IsRental && Classes.Count < 2 ? 0 : 1).FirstOrDefault(); // select first championship

        ShowAllocateTransponderPanel = false;
        ShowCopyTranspondersPanel = false;

        // `ShowTransponderColumn` is computed and has no setter, so its change is announced here.
        NotifyOfPropertyChange(() => ShowTransponderColumn);
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// A null settings response leaves `Classes` and the selection as they were. Otherwise the
    /// class list is rebuilt, and an earlier selection is restored by matching `RaceClassId`. If no
    /// rebuilt item matches, the selection becomes null and the grid is cleared.
    /// </summary>
    private async Task ReloadEvent()
    {
      _eventSettings = await GetEventSettings();
      if (_eventSettings != null)
      {
        var hasSelection = SelectedClasse != null;
        var currentSelection = SelectedClasse?.RaceClassId ?? -1;
        var champs = await _timingServiceClient.GetEventChampionships(_eventId);
        // A failed call carries no championships, and the classes shown are kept.
        if (!champs.Success)
          return;

        Classes.Clear();
        // The all-entries item has id -1 and allows personal transponders if any championship's
        // class does.
        Classes.AddRange(new[] { new ChampionshipViewModel { ChampionshipId = -1, ClassName = "All entered competitors", AllowPersonalTx = champs.Championships.Any(c => c.RaceClass.AllowPersonalTransponders) } }
          .Concat(champs.Championships.Select(c => new ChampionshipViewModel
          {
            Championship = c,
            ChampionshipId = c.ChampionshipId,
            ChampionshipName = c.ChampionshipName,
            RaceClass = c.RaceClass,
            ClassName = c.RaceClass.Name,
            SubClasses = c.SubClasses,
            AllowPersonalTx = c.RaceClass.AllowPersonalTransponders,
            IsOwnerDriver = c.RaceClass.IsOwnerDriver,
            IsTeamEvent = _eventSettings.IsTeamEvent,
            MembersOnly = c.MembersOnly,
            Groups = c.Groups,
            NumberBgColour = c.DerrivedNumberBgColour,
            NumberFgColour = c.DerrivedNumberFgColour,
            HasBonusPoints = c.HasBonusPoints,
          })));

        // With no earlier selection it stays null, leaving the choice to `LoadData`.
        if (hasSelection)
          SelectedClasse = Classes.FirstOrDefault(x => x.RaceClassId == currentSelection);
      
        ShowResyncCompetitors = _eventSettings.CanResyncCompetitors;
        CanResyncCompetitors = _eventSettings.CanResyncCompetitors;
      }
    }

    private async Task OnChampionshipChanged()
    {
      await ReloadEvent();
    }

    private async Task OnClassChanged()
    {
      await ReloadEvent();
    }

    /// <summary>
    /// Group changes rebuild the classes, since each championship item carries its `Groups`.
    /// </summary>
    private async Task OnGroupsChanged(int raceCompetitorId, CompetitorGroupInfo[] groups)
    {
      await ReloadEvent();
    }

    private async Task OnPromoterUpdated()
    {
      await ReloadEvent();
    }
    

    /// <summary>
    /// The grid binds to this view over `_competitorList`; filtering and sorting act on the view,
    /// not on the collection.
    /// </summary>
    public ListCollectionView Competitors { get; private set; } 

    public CompetitorDetailViewModel CompetitorDetailsViewModel { get; private set; }
    public IObservableCollection<ChampionshipViewModel> Classes { get; private set; }

    public ChampionshipViewModel SelectedClasse
    {
      get
      {
        return _selectedClass;
      }

      set
      {
        // Runs for each new entry, so a rebuilt list's entry of the same class replaces the old one,
        // and when the list is empty, so setting the same class again forces a reload. This is how
        // LoadData's reselection refreshes the data.
        if (_selectedClass != value || _competitorList.Count == 0)
        {
          Set(ref _selectedClass, value);
          // Cleared at once so the previous class's rows never show under the new one.
          _competitorList.Clear();

          if (value != null)
          {
            // Not awaited, so the panel and column flags below are set before the competitors
            // arrive.
            LoadCompetitors(value.ChampionshipId).NotAwaited(_logger);
            Competitors.CustomSort = new CompetitorListViewModelSort();
          }

          ShowCompetitorAddedToHeatsPanel = false;
          ShowAllocateTransponderPanel = false;
          ShowCopyTranspondersPanel = false;
          // Sorting and the class column apply only to the all-entries item, whose id is negative.
          AllowSort = value != null && value.ChampionshipId < 0;
          ShowClassColumn = value != null && value.ChampionshipId < 0;
          // Offered only for a real championship without personal transponders, with at least one
          // hire transponder. The `!= true` check treats missing settings as not using the
          // transponder map.
          ShowAllocateTransponders = value != null && value.ChampionshipId > 0 && !value.AllowPersonalTx && _hireTransponderNumbers.Any() && _eventSettings?.UseTransponderMap != true;
          ShowCopyTransponders = value != null && value.AllowPersonalTx && _eventSettings != null && !_eventSettings.UseTransponderMap;
          ShowAddCompetitor = value != null && value.RaceClassId > 0;

          NotifyOfPropertyChange(() => ShowGroupColumn);
        }
      }
    }

    /// <summary>
    /// A championship id of 0 or less asks the service for every championship. Kart competitors are
    /// always left out. With `ViewAllCompetitors` false only racing entries stay, and the
    /// all-entries item shows only racing entries either way. A null or failed response leaves the
    /// grid unchanged.
    /// </summary>
    private async Task LoadCompetitors(int championshipId)
    {
      try
      {
        var res = await _timingServiceClient.GetEventCompetitors(_eventId, championshipId > 0 ?(int?) championshipId : null);
        if (res != null && res.Success)
        {
          // Cleared again because notification handlers call this without going through
          // `SelectedClasse`, which does its own clearing.
          _competitorList.Clear();

          _competitorGroups = res.Groups;
          var competitors =
                 res.Competitors
                  .Where(x => (ViewAllCompetitors || x.IsRacing) && !x.IsKartCompetitor && (championshipId > 0 || x.IsRacing))
                  .ToList();

          // A duplicate `CompetitorId` would make `ToDictionary` throw; the catch below then
          // leaves the grid empty.
          _competitors = competitors.ToDictionary(x => x.CompetitorId);

          _competitorList.AddRange(competitors.Select(CreateCompetitorListViewModel));
          // Resets the detail pane to a blank new competitor for the loaded class.
          SelectedCompetitor = null;
          await UpdateCompetitorCount();
          ValidateTransponders();
        }
      }
      catch (Exception)
      {
      }
    }
    
    public string CompetitorCount
    {
      get
      {
        return _competitorCount;
      }
      set
      {
        Set(ref _competitorCount, value);
      }
    }

    public string TotalCompetitorCount
    {
      get
      {
        return _totalCompetitorCount;
      }
      set
      {
        Set(ref _totalCompetitorCount, value);
      }
    }

    /// <summary>
    /// Setting it reloads the selected class even when the value does not change;
    /// `ViewEnteredCompetitors` reads the same field inverted.
    /// </summary>
    public bool ViewAllCompetitors
    {
      get
      {
        return _showAllCompetitors;
      }
      set
      {
        Set(ref _showAllCompetitors, value);
        NotifyOfPropertyChange(() => ViewEnteredCompetitors);

        if (SelectedClasse != null)
          LoadCompetitors(SelectedClasse.ChampionshipId).NotAwaited(_logger);
      }
    }

    public bool ViewEnteredCompetitors
    {
      get
      {
        return !_showAllCompetitors;
      }
      set
      {
        // Writes the shared field inverted but, unlike `ViewAllCompetitors`, starts no reload.
        Set(ref _showAllCompetitors, !value);
      }
    }

    public async Task ResyncCompetitors()
    {
      // A CompetitorBookingApp source with resync allowed opens the resync flyout. Every other case asks the
      // service to re-import. The button is disabled while either runs and is always re-enabled
      // afterwards.
      if (_eventSettings != null && _eventSettings.CanResyncCompetitors && _eventSettings.EventSource == EventSource.CompetitorBookingApp)
      {
        CanResyncCompetitors = false;
        try
        {
          await _resyncCompetitorsFlyout.Show(_eventId);
        }
        finally
        {
          CanResyncCompetitors = true;
        }
      }
      else
      {
        CanResyncCompetitors = false;
        try
        {
          // The outcome of the re-import is not checked here; any exception is caught so the
          // button is still re-enabled.
          await _timingServiceClient.Import.ReImportCompetitors(_eventId);
        }
        catch (Exception)
        {
        }
        finally
        {
          CanResyncCompetitors = true;
        }
      }
    }

    public bool ShowResyncCompetitors
    {
      get
      {
        return _showResyncCompetitors;
      }
      set
      {
        Set(ref _showResyncCompetitors, value);
      }
    }

    public bool CanResyncCompetitors
    {
      get
      {
        return _canResyncCompetitors;
      }
      set
      {
        Set(ref _canResyncCompetitors, value);
      }
    }

    public bool ShowAllocateTransponders
    {
      get
      {
        return _showAllocateTransponders;
      }
      set
      {
        Set(ref _showAllocateTransponders, value);
      }
    }

    public bool ShowCopyTransponders
    {
      get
      {
        return _showCopyTransponders;
      }
      set
      {
        Set(ref _showCopyTransponders, value);
      }
    }

    public bool ShowCopyTranspondersPanel
    {
      get
      {
        return _showCopyTranspondersPanel;
      }
      set
      {
        Set(ref _showCopyTranspondersPanel, value);
      }
    }

    public bool ShowAddCompetitor
    {
      get
      {
        return _showAddCompetitor;
      }
      set
      {
        Set(ref _showAddCompetitor, value);
      }
    }

    /// <summary>
    /// Resets the allocation inputs each time the panel opens: first number 1, no missing numbers,
    /// sequential mode.
    /// </summary>
    public void AllocateTransponders()
    {
      FirstTransponderNumber = 1;
      MissingTransponders = string.Empty;
      SequentialAssignment = true;
      ShowAllocateTransponderPanel = true;
    }

    public bool ShowAllocateTransponderPanel
    {
      get
      {
        return _showAllocateTransponderPanel;
      }
      set
      {
        Set(ref _showAllocateTransponderPanel, value);
      }
    }

    public int FirstTransponderNumber
    {
      get
      {
        return _firstTransponderNumber;
      }
      set
      {
        Set(ref _firstTransponderNumber, value);
        // Raised so the apply button's guard is checked again; the same is done by the other
        // allocation setters.
        NotifyOfPropertyChange(() => CanApplyTransponderAllocation);
      }
    }

    public string MissingTransponders
    {
      get
      {
        return _missingTransponders;
      }
      set
      {
        Set(ref _missingTransponders, value);
        NotifyOfPropertyChange(() => CanApplyTransponderAllocation);
      }
    }

    public bool SequentialAssignment
    {
      get
      {
        return _sequentialAssignment;
      }
      set
      {
        Set(ref _sequentialAssignment, value);
        NotifyOfPropertyChange(() => CanApplyTransponderAllocation);
      }
    }

    public bool CorrespondingAssignment
    {
      get
      {
        return _correspondingAssignment;
      }
      set
      {
        Set(ref _correspondingAssignment, value);
        NotifyOfPropertyChange(() => CanApplyTransponderAllocation);
      }
    }

    /// <summary>
    /// Parses the comma list, skipping entries that are not integers. "3, x,7,,12" splits into "3",
    /// " x", "7" and "12" and yields [3, 7, 12]. Sequential mode sends `Sequential`, and any other
    /// state sends `ByCompetitorNumber`. `SelectedClasse` must be set. A failed response keeps the
    /// panel open.
    /// </summary>
    public async Task ApplyTransponderAllocation()
    {
      try
      {
        var numbers = (MissingTransponders ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Where(x => int.TryParse(x, out var val)).Select(int.Parse).ToArray();
        var allocationType = SequentialAssignment ? AllocationTypeInfo.Sequential : AllocationTypeInfo.ByCompetitorNumber;

        var response = await _timingServiceClient.AllocateTransponders(_eventId, SelectedClasse.ChampionshipId, FirstTransponderNumber, numbers, allocationType);
        if (response.Success)
        {
          ShowAllocateTransponderPanel = false;
        }
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Caliburn.Micro pairs this property with `ApplyTransponderAllocation` by name to enable the
    /// button, which needs one of the two modes on.
    /// </summary>
    public bool CanApplyTransponderAllocation => SequentialAssignment || CorrespondingAssignment;

    public IObservableCollection<SelectionItem<EventListInfo>> CopyTranspondersEventSelections { get; }

    public SelectionItem<EventListInfo> CopyTranspondersFromEvent
    {
      get
      {
        return _copyTranspondersFromEvent;
      }
      set
      {
        Set(ref _copyTranspondersFromEvent, value);
        NotifyOfPropertyChange(() => CanApplyCopyTransponders);
      }
    }

    /// <summary>
    /// Shows the panel at once with a placeholder and then loads the events. The search starts on
    /// the first day of the month three months back: on 15 May it starts on 1 February. The current
    /// event is left out and the newest events come first. If the call fails, the "Loading
    /// events..." placeholder stays.
    /// </summary>
    public async Task CopyTransponders()
    {
      CopyTranspondersEventSelections.Clear();
      CopyTranspondersEventSelections.Add(new SelectionItem<EventListInfo> { Id = -1, Name = "Loading events...", Item = null });
      CopyTranspondersFromEvent = CopyTranspondersEventSelections.First();
      ShowCopyTranspondersPanel = true;

      try
      {
        var today = DateTime.Today;
        var from = new DateTime(today.Year, today.Month, 1).AddMonths(-3);

        var events = await _timingServiceClient.FindEvents(from);
        if (events.Success)
        {
          CopyTranspondersEventSelections.Clear();
          CopyTranspondersEventSelections.Add(new SelectionItem<EventListInfo> { Id = -1, Name = "<Select event>", Item = null });
          // The placeholder's id of -1 keeps `CanApplyCopyTransponders` false until a real event
          // is picked.
          CopyTranspondersFromEvent = CopyTranspondersEventSelections.FirstOrDefault(); //select "select event"
          CopyTranspondersEventSelections.AddRange(
              events.Events
                  .Where(e => e.EventId != _eventId) // filter out current event
                  .OrderByDescending(e => e.EventDate)
                  .Select(e => new SelectionItem<EventListInfo>
                  {
                    Id = e.EventId,
                    Item = e,
                    Name = $"{e.EventDate:dd-MMM-yy}  {e.Name}"
                  }));
        }
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Ids of 0 or less belong to the placeholders, so only a real event enables copying.
    /// </summary>
    public bool CanApplyCopyTransponders => CopyTranspondersFromEvent != null && CopyTranspondersFromEvent.Id > 0;

    public async Task ApplyCopyTransponders()
    {
      try
      {
        // A real championship limits the copy to it; for the all-entries item an empty array is
        // sent.
        var response = await _timingServiceClient.CopyTranspondersFromEvent(CopyTranspondersFromEvent.Id, _eventId, SelectedClasse != null && SelectedClasse.ChampionshipId > 0 ? new [] { SelectedClasse.ChampionshipId } : new int[0]);
        if (response.Success)
        {
          ShowCopyTranspondersPanel = false;
        }
      }
      catch (Exception)
      {
      }
    }

    public void HideCopyTransponders()
    {
      ShowCopyTranspondersPanel = false;
    }

    /// <summary>
    /// True when the event does not use the transponder map and at least one shown class has karts.
    /// When `Classes` is not empty, `_eventSettings` and `_kartClasses` must already be loaded.
    /// </summary>
    public bool IsRental => Classes.Count > 0 && !_eventSettings.UseTransponderMap && Classes.Any(c => _kartClasses.ContainsKey(c.RaceClassId));

    public bool ShowTransponderColumn => _eventSettings != null && !IsRental;

    /// <summary>
    /// The group column is shown only for a real championship that has more than one group.
    /// </summary>
    public bool ShowGroupColumn => SelectedClasse != null && SelectedClasse.ChampionshipId > 0 && SelectedClasse.Groups.Length > 1;

    private void AddCompetitorListViewModel(CompetitorInfo c, IEnumerable<CompetitorGroupInfo> groups, bool commit)
    {
      var viewModel = CreateCompetitorListViewModel(c);
      // `AddNewItem` adds the row to the backing collection and opens an add transaction, which
      // stays open until `CommitNew` runs.
      Competitors.AddNewItem(viewModel);
      if (commit)
        Competitors.CommitNew();
    }

    private CompetitorListViewModel CreateCompetitorListViewModel(CompetitorInfo c)
    {
      // The row is given `SaveSelected` and `SaveHireTransponder` as callbacks, so changes made in
      // the grid go to the service from here.
      var viewModel = new CompetitorListViewModel(SaveSelected, SaveHireTransponder)
      {
        CompetitorId = c.CompetitorId,
      };
      UpdateCompetitorDetailViewModel(c, viewModel);
      return viewModel;
    }

    /// <summary>
    /// Copies the display fields onto a row; used both for new rows and when `OnCompetitorAdded`
    /// refreshes an existing one.
    /// </summary>
    private void UpdateCompetitorDetailViewModel(CompetitorInfo competitor, CompetitorListViewModel viewModel)
    {
      viewModel.EventCompetitorId = competitor.EventCompetitorId;
      viewModel.SetSelected(competitor.IsRacing);
      viewModel.ClassCode = competitor.ClassCode;
      viewModel.Number = competitor.Number;
      viewModel.Name = competitor.Name;
      viewModel.ResultsNickname = competitor.ResultsNickname;
      viewModel.HireTransponder = competitor.HireTransponder;
      viewModel.PersonalTransponder = competitor.PersonalTransponder;
      viewModel.IsNovice = competitor.IsNovice;
      viewModel.SubClass = competitor.SubClass;
      viewModel.ExternalId = competitor.ExternalId;
      viewModel.GroupCode = competitor.GroupCode;
    }

    /// <summary>
    /// Checks the transponder flags before the service call, so the grid shows them at once. Only
    /// the hire transponder is sent; every other field is passed as its default. A failure is shown
    /// and logged.
    /// </summary>
    private async Task SaveHireTransponder(CompetitorListViewModel nc)
    {
      ValidateTransponders();

      try
      {
        var response = await _timingServiceClient.UpdateCompetitor(_eventId, nc.EventCompetitorId, default(string), default(int?), default(string), default(string), default(int?), nc.HireTransponder);
        if (response.Success)
        {
          SaveState = SaveStatus.Ok;
          SaveMessage = $"Transponder for {nc.Name} changed to {nc.HireTransponder}";
        }
        else
        {
          SaveState = SaveStatus.Failed;
          SaveMessage = $"Faied to save transponder update for {nc.Name}: {response.Error}";

          _logger.WarnFormat("Error updating competitor transponder {0} ({1} {2}) tx:{3}. {4}", nc.EventCompetitorId, nc.Number, nc.Name, nc.HireTransponder, response.Error);
          return;
        }
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// An `EventCompetitorId` of 0 means the row is not yet in the event, so it is added to the
    /// selected class, reusing its `CompetitorId` when it has one. Otherwise only the racing flag
    /// is updated, and unticking reports a removal. This path needs `SelectedClasse` and
    /// `_eventSettings`.
    /// </summary>
    private async Task SaveSelected(CompetitorListViewModel nc)
    {
      ValidateTransponders();

      try
      {
        bool isAdding = nc.Selected;
        ICommandResponse response;

        if (nc.EventCompetitorId == 0)
        {
          response = await _timingServiceClient.AddCompetitor(_eventId, SelectedClasse.RaceClassId, nc.Name, null, null, null, nc.Number, nc.SubClass, nc.PersonalTransponder, nc.HireTransponder, nc.CompetitorId != 0 ? (int?)nc.CompetitorId : null, nc.IsNovice, externalId: _eventSettings.IsImported ? nc.ExternalId : null, resultsNickname: nc.ResultsNickname);
          // Adding always counts as "added", whatever the row's selected state.
          isAdding = true;
        }
        else
        {
          response = await _timingServiceClient.UpdateCompetitor(_eventId, nc.EventCompetitorId, nc.Name, null, null, null, null, null, nc.Selected);
        }

        if (!response.Success)
        {
          _logger.WarnFormat("Error updating competitor {0} ({1} {2}). {3}", nc.EventCompetitorId, nc.Number, nc.Name, response.Error);

          SaveState = SaveStatus.Failed;
          SaveMessage = $"Failed to {(isAdding ? "add" : "remove")} {nc.Name} {(isAdding ? "to" : "from")} event: {response.Error}";
        }
        else
        {
          SaveState = SaveStatus.Ok;
          SaveMessage = $"Compeitor {nc.Name} {(isAdding ? "added to" : "removed from")} event";
        }
      }
      catch (Exception)
      {
      }
    }

    /// <summary>
    /// Repeats are counted among selected rows only, but any row, selected or not, is marked if its
    /// number repeats there. Selected rows A and B with 12, plus unselected C with 12, mark all
    /// three; if only A is selected, none is marked. Number 0 is never marked. An error is flagged
    /// for a selected number from 1 to 998 that is not a hire transponder: with hire numbers 1–50,
    /// 60 is flagged and 1200 is not.
    /// </summary>
    private void ValidateTransponders()
    {
      var repeated = _competitorList
        .Where(x => x.Selected)
        .ToLookup(x => x.Transponder)
        .Where(x => x.Count() > 1)
        .Select(x => x.Key)
        .ToList();

      foreach (var c in _competitorList)
      {
        c.IsDuplicateTx = c.Transponder > 0 && repeated.Contains(c.Transponder);
        c.TransponderError = c.Selected && c.Transponder > 0 && c.Transponder < 999 && _hireTransponderNumbers.All(t => t != c.Transponder);
      }
    }

    /// <summary>
    /// Clearing the selection makes the `SelectedCompetitor` setter open a blank new competitor.
    /// </summary>
    public void AddCompetitor()
    {
      SelectedCompetitor = null;
    }

    public async Task PrintCompetitors()
    {
      // Offers each real class; the all-entries item is left out by `RaceClassId > 0`.
      var options = new CompetitorListPrintOptionsViewModel(Classes.Where(c => c.RaceClassId > 0).Select(c => c.RaceClass));

      await _printOptionsFlyout.Show("Competitors", ReportTypeInfo.Unspecified, true, options, async (pdf, copies) =>
        await _timingServiceClient.Reports.PrintCompetitorList(_eventId, options.Classes.Where(c => c.Selected).Select(c => c.Id).ToArray(), options.PrintOnlyNovices, options.PrintOnlyUnassignedTransponders, options.PrintMembersOnly, false, pdf, copies)
       );
    }

    /// <summary>
    /// With a class selected, the detail pane opens the row's stored competitor. If no row is
    /// chosen, or its `CompetitorId` is not in `_competitors`, it opens a new racing competitor in
    /// the selected class numbered `_nextNumber`. The kart flag is true when that class has karts.
    /// </summary>
    public CompetitorListViewModel SelectedCompetitor
    {
      get
      {
        return _selectedCompetitor;
      }
      set
      {
        Set(ref _selectedCompetitor, value);
        if (SelectedClasse != null)
        {
          bool isNew = false;
          EventCompetitorInfo competitor = null;
          if (value == null || !_competitors.TryGetValue(value.CompetitorId, out competitor))
          {
            competitor = new EventCompetitorInfo { Number = _nextNumber, IsRacing = true, RaceClassId = SelectedClasse.RaceClassId };
            isNew = true;
          }

          CompetitorDetailsViewModel.Initialize(_eventSettings, competitor, SelectedClasse, _competitorGroups, competitor.RaceClassId > 0 && _kartClasses.ContainsKey(competitor.RaceClassId));

          if (value != null)
            ShowCompetitorAddedToHeatsPanel = false;
          if (isNew)
          {
            // With no suggested number the number field takes focus. The name field takes focus
            // when numbers come from the competitor or a number was suggested, so both flags can
            // be true.
            CompetitorDetailsViewModel.FocusNumber = string.IsNullOrWhiteSpace(_nextNumber);
            CompetitorDetailsViewModel.FocusName = _eventSettings.DriverNumberDisplayMode == NumberDisplayMode.CompetitorNumber || !string.IsNullOrWhiteSpace(_nextNumber);

            if (_selectedGroup != null)
              CompetitorDetailsViewModel.SelectedGroup = _selectedGroup;
          }
        }
      }
    }

    public string SaveMessage
    {
      get
      {
        return _saveMessage;
      }
      set
      {
        Set(ref _saveMessage, value);
      }
    }

    public SaveStatus SaveState
    {
      get
      {
        return _saveState;
      }
      set
      {
        Set(ref _saveState, value);
      }
    }

    /// <summary>
    /// Returns at once for a blank name or while another save or delete runs; `_saving` is cleared
    /// in `finally` on every path. An `EventCompetitorId` of 0 adds the competitor to the selected
    /// class, and any other id updates it. Errors, whether reported or thrown, go to `SaveMessage`
    /// and `SaveState`.
    /// </summary>
    private async Task SaveCompetitor(CompetitorDetailViewModel nc)
    {
      if (string.IsNullOrWhiteSpace(nc.CompetitorName) || _saving)
        return;

      _saving = true;
      SaveMessage = null;
      try
      {
        var groupId = nc.SelectedGroup?.Id;

        // Team drivers with blank names and extra transponders numbered 0 or less are not sent.
        var teamDrivers = nc.TeamDrivers.Where(d => !string.IsNullOrWhiteSpace(d.Name)).Select(d => d.Name).ToArray();
        // An empty string is sent when no country is selected.
        var countryPrivenex2 = nc.SelectedCountry?.Privenex2 ?? "";
        var additionalTransponders = nc.AdditionalTransponders.Where(t => t.Transponder > 0).ToArray();
        ICommandResponse response = null;
        var isAdding = false;

        if (nc.EventCompetitorId == 0)
        {
          isAdding = true;
          response = await _timingServiceClient.AddCompetitor
                (_eventId,
                 SelectedClasse.RaceClassId,
                 nc.CompetitorName,
                 number: nc.Number,
                 subClass: nc.SelectedSubClasse,
                 personalTx: nc.PersonalTransponder,
                 hireTx: nc.HireTransponder,
                 competitorId: nc.CompetitorId == 0 ? null : (int?)nc.CompetitorId,
                 isNovice: nc.IsNovice,
                 teamName: nc.TeamName,
                 chassis: nc.ChassisMake,
                 engine: nc.EngineMake,
                 isMember: nc.IsMember,
                 isLateEntry: nc.IsLateEntry,
                 regOrder: nc.RegistrationOrder,
                 groupId: groupId,
                 licenseNumber: nc.LicenseNumber,
                 externalId: _eventSettings.IsImported ? nc.ExternalId : null,
                 isRacing: nc.Selected,
                 membershipStartDate: nc.MembershipStartDate,
                 teamDrivers: teamDrivers,
                 ineligibleForChampPoints: nc.IneligibleForChampPoints,
                 ineligibleForHeatPoints: nc.IneligibleForHeatPoints,
                 nationality: countryPrivenex2,
                 additionalTransponders: additionalTransponders,
                resultsNickname: nc.ResultsNickname,
                hideOnResults: nc.HideOnResults,
                eligableForBonusPoints: nc.EligableForBonusPoints,
                thirdPartyId: nc.ThirdPartyId
                );
        }
        else
        {
          response = await _timingServiceClient.UpdateCompetitor
                (_eventId,
                 nc.EventCompetitorId,
                 nc.CompetitorName,
                 newNumber: nc.Number,
                 newSubClass: nc.SelectedSubClasse,
                 newPersonalTx: nc.PersonalTransponder,
                 newHireTx: nc.HireTransponder,
                 isRacing: nc.Selected,
                 isNovice: nc.IsNovice,
                 teamName: nc.TeamName,
                 chassis: nc.ChassisMake,
                 engine: nc.EngineMake,
                 isMember: nc.IsMember,
                 isLateEntry: nc.IsLateEntry,
                 regOrder: nc.RegistrationOrder,
                 groupId: groupId,
                 licenseNumber: nc.LicenseNumber,
                 externalId: _eventSettings.IsImported ? nc.ExternalId : null,
                 membershipStartDate: nc.MembershipStartDate,
                 teamDrivers: teamDrivers,
                 ineligibleForChampPoints: nc.IneligibleForChampPoints,
                 ineligibleForHeatPoints: nc.IneligibleForHeatPoints,
                 nationality: countryPrivenex2,
                 additionalTransponders: additionalTransponders,
                resultsNickname: nc.ResultsNickname,
                hideOnResults: nc.HideOnResults,
                eligableForBonusPoints: nc.EligableForBonusPoints,
                thirdPartyId: nc.ThirdPartyId);
        }

        if (!response.Success)
        {
          _logger.WarnFormat("Error updating competitor {0} ({1} {2}). {3}", nc.EventCompetitorId, nc.Number, nc.CompetitorName, response.Error);
          SaveMessage = $"Save failed: {response.Error}";
          SaveState = SaveStatus.Failed;
        }
        else
        {
          SaveMessage = $"Competitor {nc.CompetitorName} {(isAdding ? "added" : "saved")}";
          SaveState = SaveStatus.Ok;
          // Clearing the selection opens a blank form for the next entry.
          SelectedCompetitor = null;

          if (int.TryParse(nc.Number, out var num))
          {
            // Non-numeric grid numbers count as 0. With numbers 4, "A" and 9, saving 9 suggests
            // "10" and saving 5 keeps the previous suggestion. A non-numeric number clears the
            // suggestion.
            if (!_competitorList.Any() || num >= _competitorList.Max(c => int.TryParse(c.Number, out var n) ? n : 0))
            {
              _nextNumber = (num + 1).ToString();
            }
          }
          else
          {
            _nextNumber = null;
          }

          // The group is kept for the next new competitor only while the group panel is shown.
          _selectedGroup = nc.ShowGroupsPanel ? nc.SelectedGroup : null;
        }
      }
      catch (Exception ex) 
      {
        SaveMessage = $"Save failed: {ex.Message}";
        SaveState = SaveStatus.Failed;
      }
      finally
      {
        _saving = false;
      }
    }

    /// <summary>
    /// Shares the `_saving` guard with `SaveCompetitor`, so a delete and a save never run at once.
    /// It deletes by `CompetitorId`, not `EventCompetitorId`.
    /// </summary>
    private async Task DeleteCompetitor(CompetitorDetailViewModel nc)
    {
      if (_saving)
        return;
      _saving = true;
      SaveMessage = null;
      try
      {
        var response = await _timingServiceClient.DeleteCompetitor(nc.CompetitorId);
        if (response.Success)
        {
          SaveMessage = $"Competitor {nc.CompetitorName} deleted";
          SaveState = SaveStatus.Ok;
          SelectedCompetitor = null;
        }
        else
        {
          _logger.WarnFormat("Error deleting competitor {0} ({1} {2}). {3}", nc.EventCompetitorId, nc.Number, nc.CompetitorName, response.Error);
          SaveMessage = $"Delete failed: {response.Error}";
          SaveState = SaveStatus.Failed;
        }
      }
      catch (Exception ex)
      {
        SaveMessage = $"Delete failed: {ex.Message}";
        SaveState = SaveStatus.Failed;
      }
      finally
      {
        _saving = false;
      }
    }

    /// <summary>
    /// Needs a selected class; the flyout is given the current championship id and the competitor's
    /// `CompetitorId`.
    /// </summary>
    private async Task MergeCompetitor(CompetitorDetailViewModel competitor)
    {
      await _mergeCompetitorFlyout.Show(SelectedClasse.ChampionshipId, competitor.CompetitorId);
    }

    /// <summary>
    /// Leaves out the competitor being edited and returns a materialised list of the other rows
    /// whose names match.
    /// </summary>
    private IEnumerable<CompetitorListViewModel> CheckForDuplicates(int competitorId, string name)
    {
      return _competitorList.Where(c => c.CompetitorId != competitorId && NameMatch(c.Name, name)).ToList();
    }

    /// <summary>
    /// Compares names word by word, ignoring case and extra spaces. "John  Smith" matches "john
    /// smith", but "Smith John" does not. A blank name on either side never matches.
    /// </summary>
    private static bool NameMatch(string existingName, string newName)
    {
      if (string.IsNullOrWhiteSpace(existingName) || string.IsNullOrWhiteSpace(newName))
        return false;

      var existingParts = existingName.ToLower().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      var newParts = newName.ToLower().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

      return existingParts.SequenceEqual(newParts);
    }

    /// <summary>
    /// Returns null when the response or its settings are null, and `ReloadEvent` then changes
    /// nothing.
    /// </summary>
    private async Task<EventSettingsInfo> GetEventSettings()
    {
      var ev = await _timingServiceClient.GetEventSettings(_eventId);
      return ev?.EventSettings;
    }

    public void Dispose()
    {
      _timingSubscriptions.ForEach(d => d.SafeDispose());
      _timingSubscriptions.Clear();
    }

    /// <summary>
    /// Debounces by key: each call stops and restarts the key's timer, so the action runs once,
    /// `delay` ms after the last call. The first action given for a key is the one kept for later
    /// calls.
    /// </summary>
    private void Delay(string key, double delay, Action action)
    {
      System.Timers.Timer timer;
      if (!_timers.TryGetValue(key, out timer))
      {
        timer = new System.Timers.Timer(delay) { AutoReset = false };
        timer.Elapsed += (sender, args) => action();
        _timers[key] = timer;
      }
      timer.Stop();
      timer.Start();
    }
  }
}
