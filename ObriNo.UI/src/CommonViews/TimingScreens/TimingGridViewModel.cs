/*
 * Keeps a session's grid as a bindable list of rows. InitializeForSession builds the rows from
 * session data and decides which columns and overlays show. While the screen is active,
 * timing-service notification streams patch individual rows on the dispatcher thread. The
 * notification filters compare against the event and session ids that InitializeForSession stores,
 * so nothing matches until it has run. Drag and drop works on the same rows: dropping a kart or a
 * mapped transponder on a row hands both to an injected allocation callback. Dropping one row on
 * another asks the service to move that competitor on the grid.
 */
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Settings;
using ObriNo.UI.Modules.Timing;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using log4net;
using GongSolutions.Wpf.DragDrop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace ObriNo.UI.CommonViews.TimingScreens;



public class TimingGridViewModel : ScreenEx, ITimingView, GongSolutions.Wpf.DragDrop.IDropTarget, GongSolutions.Wpf.DragDrop.IDragSource
{
    /// <summary>
    /// The service client is the source of the notification streams and handles session lookups,
    /// heat-grid generation and grid-position updates.
    /// </summary>
    private readonly ITimingServiceClient _timingServiceClient;
    private readonly ITimingSettings _timingSettings;
    private readonly IDispatcherScheduler _dispatcherScheduler;
    private readonly IPrintOptionsFlyoutViewModel _printOptionsFlyout;
    /// <summary>
    /// Called when a kart is dropped on a row; it receives the target row and the kart, and the
    /// allocation work happens inside the callback.
    /// </summary>
    private readonly Func<ICompetitorStatusViewModel, KartViewModel, Task> _allocateKart;
    private readonly Func<ICompetitorStatusViewModel, MappedTransponderViewModel, Task> _allocateTxMappedKart;
    /// <summary>
    /// Awaited only after the service reports that heat grids were generated successfully.
    /// </summary>
    private readonly Func<Task> _printHeatGrids;

    /// <summary>
    /// Subscriptions are added in OnActivate and disposed and cleared in OnDeactivate, so each
    /// activation starts from an empty list and no stream is subscribed twice.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
    /// <summary>
    /// Both ids stay zero until InitializeForSession sets them. The filter lambdas read these
    /// fields each time a notification arrives, so a later initialization takes effect without
    /// resubscribing.
    /// </summary>
    private int _eventId;
    private int _sessionId;
    /// <summary>
    /// The session's groups, passed unchanged to the service when heat grids are generated.
    /// </summary>
    private CompetitorGroupInfo[] _groups;
    private bool _showGenerateGridsOverlay;
    private bool _showClass;
    private bool _showSubClass;
    private bool _showNovice;
    private bool _showKart;
    private bool _showGridOverlay;
    private bool _generateGridText;
    private bool _showNumber;
    private bool _showTyresColumn;
    private SessionGridTypeInfo _gridType;
    /// <summary>
    /// Stored by InitializeForSession and called by the notification handlers to refresh a row's
    /// karts. It is null until InitializeForSession has run.
    /// </summary>
    private Action<ICompetitorStatusViewModel, IReadOnlyCollection<KartSummaryInfo>> _updateCompetitorKarts;
    private bool _showTeamDriverColumn;
    private bool _showGroupCode;

    public TimingGridViewModel(ITimingServiceClient timingServiceClient,
        ITimingSettings timingSettings,
        IDispatcherScheduler dispatcherScheduler,
        IPrintOptionsFlyoutViewModel printOptionsFlyout,
        Func<ICompetitorStatusViewModel, KartViewModel, Task> allocateKart,
        Func<ICompetitorStatusViewModel, MappedTransponderViewModel, Task> allocateTxMappedKart,
        Func<Task> printHeatGrids)
    {
        _timingServiceClient = timingServiceClient;
        _timingSettings = timingSettings;
        _dispatcherScheduler = dispatcherScheduler;
        _allocateKart = allocateKart;
        _allocateTxMappedKart = allocateTxMappedKart;
        _printHeatGrids = printHeatGrids;
        _printOptionsFlyout = printOptionsFlyout;
        // BindableCollection raises collection-change notifications, so bound views follow row
        // additions and removals.
        GridCompetitors = new BindableCollection<GridCompetitorViewModel>();
    }


    public string Name { get { return "Grid"; } }
    public IObservableCollection<GridCompetitorViewModel> GridCompetitors { get; }
    /// <summary>
    /// Builds a new read-only copy of the rows on every access, so callers get a snapshot that
    /// later grid changes don't affect.
    /// </summary>
    public IReadOnlyCollection<ICompetitorStatusViewModel> Competitors { get { return GridCompetitors.ToList().AsReadOnly(); } }

    /// <summary>
    /// Each stream is filtered to this grid's session or event, then moved onto the dispatcher
    /// scheduler so the handlers change bound rows on the UI thread.
    /// </summary>
    protected override void OnActivate()
    {
        _subscriptions.Add(_timingServiceClient.TyresRegistered
            .Where(x => x.SessionId == _sessionId)
            .ObserveOn(_dispatcherScheduler)
            .Subscribe(x => OnTyresRegistered(x.RaceCompetitorId, x.TyreType)));

        // Competitor updates are filtered by event, not session, because the matching row is found
        // by event competitor id.
        _subscriptions.Add(_timingServiceClient.CompetitorUpdated
            .Where(x => x.EventId == _eventId)
            .ObserveOn(_dispatcherScheduler)
            .Subscribe(x => UpdateCompetitor(x.Competitor.EventCompetitorId, x.Competitor.Name, x.Competitor.SubClass, x.Qualification, x.QualificationBreakdown)));

        // An async lambda passed to Subscribe runs as a fire-and-forget handler. OnCompetitorAdded
        // therefore catches its own exceptions.
        _subscriptions.Add(_timingServiceClient.CompetitorAdded
            .Where(x => x.EventId == _eventId)
            .ObserveOn(_dispatcherScheduler)
            .Subscribe(async x => await OnCompetitorAdded()));

        _subscriptions.Add(_timingServiceClient.TxMappedKartAssigned
            .Where(x => x.SessionId == _sessionId)
            .ObserveOn(_dispatcherScheduler)
            .Subscribe(x => UpdateCompetitorTxMappedKarts(x.RaceCompetitorId, x.KartNumber)));

        _subscriptions.Add(_timingServiceClient.TeamDriversChanged
            .Where(x => x.SessionId == _sessionId)
            .ObserveOn(_dispatcherScheduler)
            .Subscribe(x => OnTeamDriverChanged(x.RaceCompetitorId, x.Drivers)));

        base.OnActivate();
    }

    protected override void OnDeactivate(bool close)
    {
        _subscriptions.ForEach(d => d.Dispose());
        _subscriptions.Clear();
        base.OnDeactivate(close);
    }

    /// <summary>
    /// Rows are reused by position instead of being rebuilt: surplus rows are trimmed from the end,
    /// existing rows are remapped in place, and only missing rows are appended. ShowKart is read
    /// while the duplicates are computed, so it must already hold its final value before this is
    /// called.
    /// </summary>
    public void InitializeForSession(SessionInfo sessionInfo, IReadOnlyCollection<SessionCompetitorInfo> sessionCompetitors, Action<ICompetitorStatusViewModel, IReadOnlyCollection<KartSummaryInfo>> updateCompetitorKarts)
    {
        _eventId = sessionInfo.EventId;
        _sessionId = sessionInfo.SessionId;
        _groups = sessionInfo.Groups;
        _updateCompetitorKarts = updateCompetitorKarts;
        // The grid type is assigned through the property so that bindings are notified.
        GridType = sessionInfo.GridType;

        var classes = new Dictionary<string, bool>();
        var subClasses = new HashSet<string>();
        var groupCodes = new HashSet<string>();
        // Collects transponder numbers shared by more than one competitor, ignoring zero and
        // negative numbers. For example, transponders 101, 101, 0, 0 and 205 give [101].
        var duplicateTransponderNumbers = sessionCompetitors
            .GroupBy(x => x.TransponderNumber).Where(x => x.Key > 0 && x.Count() > 1)
            .Select(x => x.Key)
            .Distinct().ToList();
        // Collects duplicate display numbers among competitors with a non-negative event
        // competitor id. The number is the first assigned kart's number when ShowKart is set,
        // otherwise the competitor number; blank numbers and "??" are skipped. For example, 7, 7,
        // ??, ?? and 12 give ["7"].
        var duplicateNumbers = sessionCompetitors
            .Where(c => c.EventCompetitorId >= 0)
            .Select(c => ShowKart ? c.AssignedKarts.Select(k => k.Number).FirstOrDefault() : c.Number)
            .Where(num => !string.IsNullOrWhiteSpace(num) && num != "??")
            .GroupBy(x => x)
            .Where(x => x.Count() > 1)
            .Select(x => x.Key)
            .Distinct().ToList();

        // Removes surplus rows from the end, so that afterwards the row count is no larger than
        // the competitor count.
        while (GridCompetitors.Count > sessionCompetitors.Count)
        {
            GridCompetitors.RemoveAt(GridCompetitors.Count - 1);
        }

        int index = 0;

        // Competitors are walked in grid-position order, and index pairs each one with the
        // existing row at the same position.
        foreach (var c in sessionCompetitors.OrderBy(x => x.GridPosition))
        {
            bool newCompetitor = false;
            GridCompetitorViewModel competitorItem;
            if (index < GridCompetitors.Count)
            {
                competitorItem = GridCompetitors[index];
            }
            else
            {
                competitorItem = new GridCompetitorViewModel();
                newCompetitor = true;
            }

            // The transponder map counts as in use only when both the timing settings and the
            // session enable it. The duplicate flags use the same number choice as the lists
            // above, so a row is flagged exactly when its key was found twice.
            CompetitorResultViewModelExtensions.MapGridCompetitor(c, competitorItem, _timingSettings.Mode, _timingSettings.ShowTransponderMap && sessionInfo.UseTransponderMap, ShowKart,
                duplicateTransponderNumbers.Contains(c.TransponderNumber),
                duplicateNumbers.Contains(ShowKart ? c.AssignedKarts.Select(k => k.Number).FirstOrDefault() : c.Number));
            // Calls the argument directly; the same delegate was stored in _updateCompetitorKarts
            // above for later handlers.
            updateCompetitorKarts(competitorItem, c.AssignedKarts);

            // The dictionary is used only as a set of class codes; later steps read just its
            // count.
            classes[c.ClassCode] = true;
            subClasses.Add(c.SubClass);
            groupCodes.Add(c.GroupCode);

            // A new row is added only after it has been mapped, so the view never shows it empty.
            if (newCompetitor)
            {
                GridCompetitors.Add(competitorItem);
            }

            index++;
        }

        // These two notifications are raised without changing any value, which makes bindings
        // re-read GenerateGridText and ShowGridOverlay.
        NotifyOfPropertyChange("GenerateGridText");
        SetShowGenerateGridsOverlay(sessionInfo);
        NotifyOfPropertyChange("ShowGridOverlay");
        // ShowSubClass needs kart display off, exactly one class and at least two subclasses. For
        // example, class {A} with subclasses {X, Y} gives true, while classes {A, B} give
        // ShowClass true and ShowSubClass false.
        ShowClass = classes.Count > 1;
        ShowSubClass = !ShowKart && classes.Count == 1 && subClasses.Count > 1;
        // ShowNovice is true when any session group's race class has IsOwnerDriver set.
        ShowNovice = sessionInfo.Groups.Any(g => g.RaceClass.IsOwnerDriver);
        ShowGroupCode = groupCodes.Count() > 1;
    }

    /// <summary>
    /// Fetches the session again so the generate-grids overlay reflects the session's current
    /// CanGenerateGrids value. If the response is unsuccessful or an exception occurs, the overlay
    /// is left as it was.
    /// </summary>
    private async Task OnCompetitorAdded()
    {
        try
        {
            var sessionResponse = await _timingServiceClient.GetSession(_sessionId);
            if (sessionResponse.Success)
            {
                SetShowGenerateGridsOverlay(sessionResponse.Session);
            }
        }
        catch (Exception)
        {

        }
    }

    /// <summary>
    /// Finds the row by race competitor id; a notification for a competitor that has no row changes
    /// nothing.
    /// </summary>
    private void OnTyresRegistered(int raceCompetitorId, TyreTypeInfo tyreType)
    {
        var competitor = GridCompetitors.FirstOrDefault(x => x.RaceCompetitorId == raceCompetitorId);
        if (competitor != null)
        {
            competitor.TyreType = tyreType;
        }
    }



    /// <summary>
    /// With a persistent assignment, a row also matches on event competitor id. Only the first
    /// matching row is updated.
    /// </summary>
    public void UpdateKartAssignment(int raceCompetitorId, bool persistentAssignment, int eventCompetitorId, IReadOnlyCollection<KartSummaryInfo> assignedKartIds)
    {
        var competitor = GridCompetitors.FirstOrDefault(x => x.RaceCompetitorId == raceCompetitorId || (persistentAssignment && x.EventCompetitorId == eventCompetitorId));
        if (competitor != null)
        {
            _updateCompetitorKarts(competitor, assignedKartIds);
        }
    }

    /// <summary>
    /// Every kart with this number, in every row, is marked unassigned when the transponder id is 0
    /// and assigned otherwise.
    /// </summary>
    public void OnTransponderMapUpdated(string kartNumber, int transponderId)
    {
        var karts = GridCompetitors.Where(c => c != null).SelectMany(c => c.Karts.Where(k => k.Number == kartNumber));
        foreach (var k in karts)
        {
            k.TxUnassigned = transponderId == 0;
        }
    }

    /// <summary>
    /// Name and subclass are always overwritten. The qualification changes only when the new value
    /// is not blank, and the breakdown only when it is not null, so earlier values survive partial
    /// updates.
    /// </summary>
    private void UpdateCompetitor(int eventCompetitorId, string newName, string subClass, string qualification, string[] qualificationBreakdown)
    {
        var competitor = GridCompetitors.FirstOrDefault(x => x.EventCompetitorId == eventCompetitorId);
        if (competitor != null)
        {
            competitor.CompetitorName = newName;
            competitor.SubClass = subClass;
            if (!string.IsNullOrWhiteSpace(qualification))
            {
                competitor.Qualification = qualification;
            }

            if (qualificationBreakdown != null)
            {
                competitor.Breakdown = qualificationBreakdown;
            }
        }
    }

    /// <summary>
    /// Sets the kart number, clears the row's message, then refreshes the row's karts with an empty
    /// list.
    /// </summary>
    private void UpdateCompetitorTxMappedKarts(int raceCompetitorId, string kartNumber)
    {
        var competitor = GridCompetitors.FirstOrDefault(x => x.RaceCompetitorId == raceCompetitorId);
        if (competitor != null)
        {
            competitor.KartNumber = kartNumber;
            competitor.Message = "";

            _updateCompetitorKarts(competitor, new KartSummaryInfo[0]);
        }
    }

    /// <summary>
    /// Joins the driver names with "/", so ["A", "B"] becomes "A/B"; a null list clears the text.
    /// </summary>
    private void OnTeamDriverChanged(int raceCompetitorId, string[] drivers)
    {
        var competitor = GridCompetitors.FirstOrDefault(x => x.RaceCompetitorId == raceCompetitorId);
        if (competitor != null)
        {
            competitor.TeamDriver = drivers == null ? "" : string.Join("/", drivers);
            _updateCompetitorKarts(competitor, new KartSummaryInfo[0]);
        }
    }

    public SessionGridTypeInfo GridType
    {
        get => _gridType;
        set
        {
            Set(ref _gridType, value, nameof(GridType));
        }
    }

    public bool ShowTeamDriverColumn
    {
        get => _showTeamDriverColumn;
        set => Set(ref _showTeamDriverColumn, value, nameof(ShowTeamDriverColumn));
    }

    public bool ShowTyresColumn
    {
        get => _showTyresColumn;
        set => Set(ref _showTyresColumn, value, nameof(ShowTyresColumn));
    }

    public bool GenerateGridText
    {
        get => _generateGridText;
        set { Set(ref _generateGridText, value, nameof(GenerateGridText)); }
    }

    public bool ShowGridOverlay
    {
        get
        {
            return _showGridOverlay;
        }
        set => Set(ref _showGridOverlay, value, nameof(ShowGridOverlay));
    }

    public bool ShowNumber
    {
        get => _showNumber;
        set => Set(ref _showNumber, value, nameof(ShowNumber));
    }

    public bool ShowKart
    {
        get => _showKart;
        set => Set(ref _showKart, value, nameof(ShowKart));
    }

    public bool ShowNovice
    {
        get => _showNovice;
        set => Set(ref _showNovice, value, nameof(ShowNovice));
    }

    public bool ShowSubClass
    {
        get => _showSubClass;
        set => Set(ref _showSubClass, value, nameof(ShowSubClass));
    }

    public bool ShowClass
    {
        get => _showClass;
        set => Set(ref _showClass, value, nameof(ShowClass));
    }

    public bool ShowGroupCode
    {
        get => _showGroupCode;
        set => Set(ref _showGroupCode, value, nameof(ShowGroupCode));
    }

    /// <summary>
    /// The generate-grids overlay shows only when the grid has no rows and the session reports that
    /// grids can be generated.
    /// </summary>
    private void SetShowGenerateGridsOverlay(SessionInfo sessionInfo)
    {
        ShowGenerateGridsOverlay = GridCompetitors.Count == 0 && sessionInfo.CanGenerateGrids;
    }

    /// <summary>
    /// Lists the kart ids held by rows that are assigned, have their kart assigned and are not kart
    /// competitors. CanStartDrag applies the same row conditions, but checks kart numbers.
    /// </summary>
    public IReadOnlyCollection<int> AllocatedKartIds => GridCompetitors.Where(x => !x.IsUnassigned && !x.KartUnassigned && !x.IsKartCompetitor).SelectMany(c => c.Karts.Select(k => k.KartId)).ToList();

    public bool ShowGenerateGridsOverlay
    {
        get
        {
            return _showGenerateGridsOverlay;
        }
        set => Set(ref _showGenerateGridsOverlay, value, nameof(ShowGenerateGridsOverlay));
    }


    /// <summary>
    /// The error text is cleared first. On success the grids are printed and the error stays null.
    /// On an unsuccessful response it becomes a two-line message ending with the service error. An
    /// exception leaves it null.
    /// </summary>
    public async Task GenerateHeatGrids()
    {
        try
        {
            GenerateGridsError = null;
            var response = await _timingServiceClient.GenerateHeatGrids(_eventId, _groups);
            if (response.Success)
            {
                await _printHeatGrids();
                return;
            }

            GenerateGridsError = "Unable to generate grids." + Environment.NewLine + response.Error;
        }
        catch (Exception)
        { }
    }

    private string _generateGridsError;

    public string GenerateGridsError
    {
        get => _generateGridsError;
        set => Set(ref _generateGridsError, value, nameof(GenerateGridsError));
    }


    /// <summary>
    /// The first check lets a drag continue only over a row, or when a row is dragged over empty
    /// space in this grid's own collection. In both the kart and transponder cases that follow,
    /// targetItem is therefore non-null. When no branch sets Effects, the drop is not offered.
    /// </summary>
    public void DragOver(IDropInfo dropInfo)
    {
        var targetItem = dropInfo.TargetItem as GridCompetitorViewModel;
        if (targetItem == null && !(dropInfo.Data is GridCompetitorViewModel && dropInfo.TargetCollection == GridCompetitors))
        {
            return;
        }

        if (dropInfo.Data is KartViewModel)
        {
            dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
            dropInfo.Effects = DragDropEffects.Move;
        }
        else if (dropInfo.Data is GridCompetitorViewModel source)
        {
            // Dropping a row on itself gets no highlight or move effect.
            if (source != targetItem)
            {
                dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                dropInfo.Effects = DragDropEffects.Move;
            }
        }
        else if (dropInfo.Data is MappedTransponderViewModel tx)
        {
            // A transponder can be dropped only when it is unallocated, has a positive id, and the
            // target row is not a kart competitor.
            if (!tx.Allocated && tx.TransponderId > 0 && !targetItem.IsKartCompetitor)
            {
                dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                dropInfo.Effects = DragDropEffects.Move;
            }
        }
    }

    /// <summary>
    /// Repeats the DragOver checks before doing any work, and runs the allocations and grid moves
    /// asynchronously.
    /// </summary>
    public async void Drop(IDropInfo dropInfo)
    {
        var targetItem = dropInfo.TargetItem as GridCompetitorViewModel;
        if (targetItem == null && !(dropInfo.Data is GridCompetitorViewModel && dropInfo.TargetCollection == GridCompetitors))
        {
            return;
        }

        if (dropInfo.Data is KartViewModel kart)
        {
            await _allocateKart(targetItem, kart);
        }
        else if (dropInfo.Data is GridCompetitorViewModel source)
        {
            if (source != targetItem)
            {
                // Dropping below the last row (insert index at or past the row count) places the
                // source after the last row. For example, with 5 rows and insert index 5 it goes
                // after row 5. Every other drop goes before the target row. If the target is still
                // null here, no request is sent.
                var competitors = GridCompetitors.ToList();
                var cPos = InsertPositionInfo.Before;
                if (targetItem == null && dropInfo.InsertIndex >= competitors.Count)
                {
                    targetItem = competitors.LastOrDefault();
                    cPos = InsertPositionInfo.After;
                }

                if (targetItem != null)
                {
                    // Asks the service to move the source competitor before or after the target
                    // competitor within this session's grid.
                    var response = await _timingServiceClient.UpdateGridPosition(_sessionId, source.RaceCompetitorId, targetItem.RaceCompetitorId, cPos);
                    if (!response.Success)
                    {
                    }
                }

            }
        }
        else if (dropInfo.Data is MappedTransponderViewModel tx)
        {
            // The transponder conditions from DragOver are checked again before the allocation
            // callback runs.
            if (!tx.Allocated && tx.TransponderId > 0 && !targetItem.IsKartCompetitor)
            {
                await _allocateTxMappedKart(targetItem, tx);
            }
        }

    }

    /// <summary>
    /// Starting a drag is left to the library's default handler.
    /// </summary>
    public void StartDrag(IDragInfo dragInfo)
    {
        GongSolutions.Wpf.DragDrop.DragDrop.DefaultDragHandler.StartDrag(dragInfo);
    }

    /// <summary>
    /// A kart can be dragged only when no assigned, non-kart-competitor row already holds a kart
    /// with the same number. A row can always be dragged. A mapped transponder needs a positive id
    /// and must be unallocated. Any other item cannot be dragged.
    /// </summary>
    public bool CanStartDrag(IDragInfo dragInfo)
    {
        bool start = false;

        var draggedItem = dragInfo.SourceItem;

        if (draggedItem is KartViewModel kart)
        {
            start = !GridCompetitors.Any(c =>
            !c.IsUnassigned
            && !c.KartUnassigned
            && !c.IsKartCompetitor
            && c.Karts.Any(k => k.Number == kart.Number));
        }
        else if (dragInfo.SourceItem is GridCompetitorViewModel)
        {
            start = true;
        }
        else if (dragInfo.SourceItem is MappedTransponderViewModel)
        {
            start = dragInfo.SourceItem != null && ((MappedTransponderViewModel)dragInfo.SourceItem).TransponderId > 0 && !((MappedTransponderViewModel)dragInfo.SourceItem).Allocated;
        }

        return start;
    }

    public void Dropped(IDropInfo dropInfo)
    {

    }

    public void DragCancelled()
    {

    }

    /// <summary>
    /// Returning true tells the drag-drop library that the exception was handled.
    /// </summary>
    public bool TryCatchOccurredException(Exception exception)
    {

        return true;
    }


}
