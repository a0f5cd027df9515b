/*
 * Builds the view model behind the timing session screen. The constructor stores the injected
 * services and the twenty-four flyout view models, then gathers those flyouts into one list. It
 * resolves the child panels through a resolution context: grid, live result, detail, result, laps
 * and penalties. Most of these panels receive delegates that call back into this class for kart
 * allocation, competitor, photocell and lap assignment, live-competitor editing and heat-grid
 * printing. It also sets up kart and mapped-transponder collections whose default views group and
 * sort their items, creates twelve report entries bound to their print methods, and fills the task
 * menu with four entries while keeping three more menu items aside.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.CommonViews.Records;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Timing;
using ObriNo.UI.Modules.Timing.Flyouts.Session;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using GongSolutions.Wpf.DragDrop;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public partial class TimingSessionViewModel : ScreenEx, IDropTarget, IDragSource, IDisposable
    {
        /// <summary>
        /// Both lists start empty and are kept apart, so subscriptions and key-handler
        /// registrations can be released independently of each other.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        private readonly List<IDisposable> _keyHandlers = new List<IDisposable>();

        /// <summary>
        /// Starts as an empty array rather than null, so code that scans every kart can run before
        /// any kart data has been assigned.
        /// </summary>
        private KartInfo[] _allKarts = new KartInfo[0];
        /// <summary>
        /// Unlike _allKarts, this starts as null until an array is assigned.
        /// </summary>
        private SessionEventInfo[] _sessionEvents;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IMessenger _messenger;
        private readonly ITimingSettings _timingSettings;
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly ILogger _logger;
        /// <summary>
        /// Created once from the service locator in the constructor and used there for every child
        /// view model it resolves.
        /// </summary>
        private readonly IResolutionContext _resolutionContext;
        private readonly ISelectCompetitorFlyoutViewModel _addCompetitorsFlyoutViewModel;
        private readonly IReorderGridFlyoutViewModel _reorderGridFlyoutViewModel;
        private readonly IEditLiveCompetitorFlyoutViewModel _editLiveCompetitorFlyoutViewModel;
        private readonly IEditResultCompetitorFlyoutViewModel _editResultCompetitorFlyoutViewModel;
        private readonly IEditGridCompetitorFlyoutViewModel _editGridCompetitorFlyoutViewModel;
        private readonly IAssignTransponderFlyoutViewModel _assignTransponderFlyoutViewModel;
        private readonly IAssignKartFlyoutViewModel _assignKartFlyoutViewModel;
        private readonly IAssignTxMappedKartViewModel _assignTxMappedKartViewModel;
        private readonly IAssignPhotocellPassingFlyoutViewModel _assignPhotocellPassingViewModel;
        private readonly IAssignLapFlyoutViewModel _assignLapFlyoutViewModel;
        private readonly ICopySessionFlyoutViewModel _copySessionFlyoutViewModel;
        private readonly IEditSessionFlyoutViewModel _editSessionFlyoutViewModel;
        private readonly IPrintOptionsFlyoutViewModel _printOptionsFlyout;
        private readonly IEditTransponderMapFlyoutViewModel _editTransponderMapFlyoutViewModel;
        private readonly IChangeTransponderFlyoutViewModel _changeTxFlyoutViewModel;
        private readonly ISessionCommentFlyoutViewModel _sessionCommentFlyout;
        private readonly ICalculatedGridFlyoutViewModel _gridFlyout;
        private readonly ISetWeatherFlyoutViewModel _setWeatherFlyout;
        private readonly IClearKartAllocationsFlyoutViewModel _clearKartAllocationsViewModel;
        private readonly IClearGridFlyoutViewModel _clearGridFlyout;
        private readonly IAllocateKartsFlyoutViewModel _allocateKartsFlyout;
        private readonly IEditAutoPrintOptionsFlyoutViewModel _editAutoPrintOptionsFlyout;
        private readonly ISetInvestigatoryStateFlyoutViewModel _setInvestigatoryStateFlyout;
        private readonly IRegenerateHeatGridsFlyoutViewModel _regenerateHeatGridsFlyout;
        private readonly IKeyHandler _keyHandler;
        private readonly ISystemSettings _systemSettings;
        /// <summary>
        /// One entry per flyout parameter of the constructor, in the order listed there; a new
        /// flyout must be added to both places to be part of this list.
        /// </summary>
        private readonly List<IFlyoutBaseViewModel> _flyoutViewModels;
        /// <summary>
        /// Nullable, so it stays null until a timing state has been set.
        /// </summary>
        private TimingState? _timingState;

        private readonly ReportViewModel _overallResultReport;
        private readonly ReportViewModel _gridReport;
        private readonly ReportViewModel _driverListReport;
        private readonly ReportViewModel _gridCalculationReport;
        private readonly ReportViewModel _competitorResultReport;
        private readonly ReportViewModel _raceStartReport;
        private readonly ReportViewModel _lapChartReport;
        private readonly ReportViewModel _formationAnalysisReport;
        private readonly ReportViewModel _laptimesReport;
        private readonly ReportViewModel _notificationsReport;
        private readonly ReportViewModel _pitStopsReport;
        private readonly ReportViewModel _sessionBestLaptimesReport;

        private int _eventId;
        private bool _showSector3Column;
        private bool _showSector2Column;
        private bool _showSector1Column;
        private bool _showNumber;
        private bool _showKart;
        private bool _showGridColumn;
        private bool _showHistoryPanel;
        private Dictionary<int, ConfirmedResultInfo> _confirmedResult;
        private bool _showTyresColumn;
        private bool _showChampPoints;
        private bool _showClass;
        private bool _isCurrentlyLoadedSession;
        private bool _showPitStops;
        private WeatherStatusInfo _currentWeather;
        private bool _showNovice;
        private bool _showSubClass;
        private EventSettingsInfo _eventSettings;
        private bool _showFilter;
        /// <summary>
        /// These three menu items are built in the constructor but, unlike the four inline task
        /// entries, are not put into Tasks there.
        /// </summary>
        private readonly MenuItemViewModel _clearGridTask;
        private readonly MenuItemViewModel _regenerateGridsTask;
        private readonly MenuItemViewModel _clearKartAllocationsTask;
        private bool _showGenerateGridsOverlay;
        private ITimingView _currentView;
        private SelectedView _selectedView;
        private bool _showApplyPenalties;
        private bool _useTxMap;
        private int _currentTimingSessionId;
        /// <summary>
        /// The degree sign, U+00B0, kept as a char constant.
        /// </summary>
        private const char Degree = '\u00B0';
        /// <summary>
        /// Competitor id and time of the last recorded click; before any click it holds the default
        /// pair of 0 and DateTime.MinValue.
        /// </summary>
        private (int raceCompetitorId, DateTime time) _lastMouseClick;


        public TimingSessionViewModel(ITimingServiceClient timingServiceClient,
            IMessenger messenger,
            ITimingSettings timingSettings,
            IDispatcherScheduler dispatcherScheduler,
            ILogger logger,
            IServiceLocator serviceLocator,
            ISelectCompetitorFlyoutViewModel addCompetitorsFlyoutViewModel,
            IReorderGridFlyoutViewModel reorderGridFlyoutViewModel,
            IEditLiveCompetitorFlyoutViewModel editLiveCompetitorFlyoutViewModel,
            IEditResultCompetitorFlyoutViewModel editResultCompetitorFlyoutViewModel,
            IEditGridCompetitorFlyoutViewModel editGridCompetitorFlyoutViewModel,
            IAssignTransponderFlyoutViewModel assignTransponderFlyoutViewModel,
            IAssignKartFlyoutViewModel assignKartFlyoutViewModel,
            IAssignTxMappedKartViewModel assignTxMappedKartViewModel,
            IAssignPhotocellPassingFlyoutViewModel assignPhotocellPassingViewModel,
            IAssignLapFlyoutViewModel assignLapFlyoutViewModel,
            ICopySessionFlyoutViewModel copySessionFlyoutViewModel,
            IEditSessionFlyoutViewModel editSessionFlyoutViewModel,
            IPrintOptionsFlyoutViewModel printOptionsFlyout,
            IEditTransponderMapFlyoutViewModel editTransponderMapFlyoutViewModel,
            IChangeTransponderFlyoutViewModel changeTxFlyoutViewModel,
            ISessionCommentFlyoutViewModel sessionCommentFlyout,
            ICalculatedGridFlyoutViewModel gridFlyout,
            ISetWeatherFlyoutViewModel setWeatherFlyout,
            IClearKartAllocationsFlyoutViewModel clearKartAllocationsViewModel,
            IClearGridFlyoutViewModel clearGridFlyout,
            IAllocateKartsFlyoutViewModel allocateKartsFlyout,
            IEditAutoPrintOptionsFlyoutViewModel editAutoPrintOptionsFlyout,
            ISetInvestigatoryStateFlyoutViewModel setInvestigatoryStateFlyout,
            IRegenerateHeatGridsFlyoutViewModel regenerateHeatGridsFlyout,
            IKeyHandler keyHandler,
            ISystemSettings systemSettings,
            AutoIgnoredLapsViewModel ignoredLapsViewModel,
            RecordLapsViewModel recordLapsViewModel)
        {
            _timingServiceClient = timingServiceClient;
            _messenger = messenger;
            _timingSettings = timingSettings;
            _dispatcherScheduler = dispatcherScheduler;
            _logger = logger;
            // Must be set before the Resolve calls further down, which all go through this
            // context.
            _resolutionContext = serviceLocator.CreateResolutionContext();
            _addCompetitorsFlyoutViewModel = addCompetitorsFlyoutViewModel;
            _reorderGridFlyoutViewModel = reorderGridFlyoutViewModel;
            _editLiveCompetitorFlyoutViewModel = editLiveCompetitorFlyoutViewModel;
            _editResultCompetitorFlyoutViewModel = editResultCompetitorFlyoutViewModel;
            _editGridCompetitorFlyoutViewModel = editGridCompetitorFlyoutViewModel;
            _assignTransponderFlyoutViewModel = assignTransponderFlyoutViewModel;
            _assignKartFlyoutViewModel = assignKartFlyoutViewModel;
            _assignTxMappedKartViewModel = assignTxMappedKartViewModel;
            _assignPhotocellPassingViewModel = assignPhotocellPassingViewModel;
            _assignLapFlyoutViewModel = assignLapFlyoutViewModel;
            _copySessionFlyoutViewModel = copySessionFlyoutViewModel;
            _editSessionFlyoutViewModel = editSessionFlyoutViewModel;
            _printOptionsFlyout = printOptionsFlyout;
            _editTransponderMapFlyoutViewModel = editTransponderMapFlyoutViewModel;
            _changeTxFlyoutViewModel = changeTxFlyoutViewModel;
            _sessionCommentFlyout = sessionCommentFlyout;
            _gridFlyout = gridFlyout;
            _setWeatherFlyout = setWeatherFlyout;
            _clearKartAllocationsViewModel = clearKartAllocationsViewModel;
            _clearGridFlyout = clearGridFlyout;
            _allocateKartsFlyout = allocateKartsFlyout;
            _editAutoPrintOptionsFlyout = editAutoPrintOptionsFlyout;
            _setInvestigatoryStateFlyout = setInvestigatoryStateFlyout;
            _keyHandler = keyHandler;
            _systemSettings = systemSettings;
            // IgnoredLaps and RecordLaps are properties, not fields; IgnoredLaps has to be
            // assigned here before ConductWith and Reset use it below.
            IgnoredLaps = ignoredLapsViewModel;
            RecordLaps = recordLapsViewModel;
            // Assigned before the flyout list is built; the collection initializer reads this
            // field, so moving this line below it would put null into the list.
            _regenerateHeatGridsFlyout = regenerateHeatGridsFlyout;

            // The initializer copies the current field values, so every flyout field must already
            // be assigned at this point.
            _flyoutViewModels = new List<IFlyoutBaseViewModel>
            {
                _addCompetitorsFlyoutViewModel,
                _reorderGridFlyoutViewModel,
                _copySessionFlyoutViewModel,
                _editSessionFlyoutViewModel,
                _editLiveCompetitorFlyoutViewModel,
                _editResultCompetitorFlyoutViewModel,
                _editGridCompetitorFlyoutViewModel,
                _assignKartFlyoutViewModel,
                _assignTxMappedKartViewModel,
                _assignTransponderFlyoutViewModel,
                _assignPhotocellPassingViewModel,
                _printOptionsFlyout,
                _editTransponderMapFlyoutViewModel,
                _changeTxFlyoutViewModel,
                _sessionCommentFlyout,
                _gridFlyout,
                _setWeatherFlyout,
                _clearKartAllocationsViewModel,
                _clearGridFlyout,
                _allocateKartsFlyout,
                _editAutoPrintOptionsFlyout,
                _assignLapFlyoutViewModel,
                _setInvestigatoryStateFlyout,
                _regenerateHeatGridsFlyout
            };


            // Caliburn.Micro's ConductWith ties the child's activation, deactivation and closing
            // to this screen; it is then reset.
            IgnoredLaps.ConductWith(this);
            IgnoredLaps.Reset();

            FilterContextItems = new BindableCollection<MenuItemViewModel<RaceClassInfo>>();

            // Each child is resolved with an anonymous object whose property names carry named
            // values. Method groups are cast to explicit delegate types because an anonymous-type
            // property cannot hold an untyped method group. The grid also receives the print
            // options flyout and the heat-grid print callback.
            SessionGrid = _resolutionContext.Resolve<TimingGridViewModel>(new
            {
                printOptionsFlyout = _printOptionsFlyout,
                allocateKart = (Func<ICompetitorStatusViewModel, KartViewModel, Task>)AllocateKart,
                allocateTxMappedKart = (Func<ICompetitorStatusViewModel, MappedTransponderViewModel, Task>)AllocateTxMappedKart,
                printHeatGrids = (Func<Task>)PrintHeatGrids
            });
            // Live and result views get the same two kart allocation callbacks as the grid, so
            // allocation from any of the three runs through AllocateKart and AllocateTxMappedKart.
            SessionLiveResult = _resolutionContext.Resolve<TimingLiveViewModel>(new
            {
                allocateKart = (Func<ICompetitorStatusViewModel, KartViewModel, Task>)AllocateKart,
                allocateTxMappedKart = (Func<ICompetitorStatusViewModel, MappedTransponderViewModel, Task>)AllocateTxMappedKart
            });
            // The detail view receives the callbacks for assigning competitors, photocell passings
            // and laps, and for editing a live competitor. Each delegate type must match its
            // method's signature exactly, or the cast does not compile.
            TimingDetailView = _resolutionContext.Resolve<TimingDetailViewModel>(new
            {
                assignCompetitor = (Action<int, Func<int, Tuple<bool, short?, int>>>)AssignCompetitor,
                assignPhotocellPassing = (Action<long, RawTimeStamp, TimeStamp?, Func<int, Tuple<int, LapStatus, TimeStamp?, TimeStamp>[]>>)AssignPhotocell,
                assignLap = (Action<long, TimeStamp, TimeStamp?, LapSource, Func<int, Tuple<int, LapStatus, TimeStamp?, TimeStamp>[]>>)AssignLap,
                editLiveCompetitor = (Func<int, int, string, string, string, string, int?, TyreTypeInfo, Task>)EditLiveCompetitor
            });
            SessionResult = _resolutionContext.Resolve<TimingResultViewModel>(new
            {
                allocateKart = (Func<ICompetitorStatusViewModel, KartViewModel, Task>)AllocateKart,
                allocateTxMappedKart = (Func<ICompetitorStatusViewModel, MappedTransponderViewModel, Task>)AllocateTxMappedKart
            });
            // The laps view shares the competitor assignment callback with the detail view.
            LapsViewModel = _resolutionContext.Resolve<SessionLapsViewModel>(new
            {
                assignCompetitor = (Action<int, Func<int, Tuple<bool, short?, int>>>)AssignCompetitor
            });
            // Resolved without any extra named values.
            PenaltiesPanel = _resolutionContext.Resolve<PenaltiesPanelViewModel>();
            
            Karts = new BindableCollection<KartViewModel>();
            // The cast relies on WPF returning a ListCollectionView as the default view of a
            // list-based collection such as BindableCollection. That default view is shared by
            // bindings to Karts that do not supply their own view, so its grouping and sorting
            // apply in all of them.
            KartsView = (ListCollectionView) System.Windows.Data.CollectionViewSource.GetDefaultView(Karts);
            // The property is named by a string, so renaming AllocatedState on KartViewModel would
            // quietly stop the grouping.
            KartsView.GroupDescriptions.Add(new PropertyGroupDescription { PropertyName = "AllocatedState" });
            // CustomSort takes precedence over any SortDescriptions, so the order of karts comes
            // from KartListSort alone.
            KartsView.CustomSort = new KartListSort();
            
            // Same arrangement as the karts: grouped by AllocatedState and ordered by its own
            // comparer.
            MappedTransponders = new BindableCollection<MappedTransponderViewModel>();
            MappedTranspondersView = (ListCollectionView) System.Windows.Data.CollectionViewSource.GetDefaultView(MappedTransponders);
            MappedTranspondersView.GroupDescriptions.Add(new PropertyGroupDescription { PropertyName = "AllocatedState" });
            MappedTranspondersView.CustomSort = new MappedTransponderListSort();

            // Each report pairs a display title with its print method; all twelve are kept in
            // fields, and the Reports collection created below starts empty.
            _gridReport = new ReportViewModel("Grid", PrintGrid);
            _driverListReport = new ReportViewModel("Driver List", PrintDriverList);
            _gridCalculationReport = new ReportViewModel("Grid Calculation", PrintGridCalculation);
            _overallResultReport = new ReportViewModel("Overall Result", PrintResult);
            _competitorResultReport = new ReportViewModel("Competitor Result", PrintCompetitorResult);
            _raceStartReport = new ReportViewModel("Race start", PrintRaceStartReport);
            _formationAnalysisReport = new ReportViewModel("Formation analysis", PrintFormationAnalysis);
            _lapChartReport = new ReportViewModel("Lap chart", PrintLapChart);
            _laptimesReport = new ReportViewModel("Laptimes", PrintLaptimes);
            _notificationsReport = new ReportViewModel("Notifications", PrintNotifications);
            _pitStopsReport = new ReportViewModel("Pit Stops", PrintPitStopsReport);
            _sessionBestLaptimesReport = new ReportViewModel("Best Laptimes", PrintSessionBestLaptimesReport);

            Reports = new BindableCollection<ReportViewModel>();
            
            // These four tasks are the menu's initial entries; each lambda ignores its argument.
            Tasks = new BindableCollection<MenuItemViewModel>(new[]
            {
                new MenuItemViewModel("Edit session", _ => EditSession()),
                new MenuItemViewModel("Copy session", _ => CopySession()),
                new MenuItemViewModel("Add competitors", async _ => await AddCompetitors()),
                new MenuItemViewModel("Reorder Grid", async _ => await ReorderGrid())
            });

            _clearGridTask = new MenuItemViewModel("Clear Grid", _ => ClearGrid());
            _regenerateGridsTask = new MenuItemViewModel("Regenerate Grid", _ => RegenerateHeatGrids());
            _clearKartAllocationsTask = new MenuItemViewModel("Clear kart allocations", _ => ClearKartAllocations());
            // All four collections start empty.
            KartAssignmentHistory = new BindableCollection<KartAssignmentHistoryViewModel>();
            SessionMessages = new BindableCollection<SessionMessageViewModel>();
            SessionEvents = new BindableCollection<SessionEventViewModel>();
            SessionActions = new BindableCollection<ActionButtonViewModel>();
        }
    }
}
