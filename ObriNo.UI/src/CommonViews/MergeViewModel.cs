/*
 * Shows and drives the merged result for one merge within an event. Initialize fetches the merge
 * from the timing service and sets which columns and headings are visible based on the merge type
 * and merge option. It then asks the service to calculate the result and copies each returned row
 * into a MergeResultViewModel inside a sorted collection view. When the merge is complete, each
 * session the service says needs grids becomes an action button; the button opens the grid flyout,
 * whose print callback in turn opens the print flyout. While the view is active it reinitializes
 * with a forced recalculation whenever the service reports a change to the current merge.
 * Initialize must run before the other actions, because they use the ids it stores.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNo.UI.Modules.Timing.Flyouts.Session;
using Caliburn.Micro;
using RaceManagement.Core.Model.MergeTypes;

namespace ObriNo.UI.CommonViews
{
    public class MergeViewModel : ScreenEx
    {
        private readonly IDispatcherScheduler _dispatcherScheduler;
        private readonly IEditMergeFlyoutViewModel _editMergeView;
        /// <summary>
        /// The four flyouts this screen owns, kept in one list so activation can register them with
        /// the messenger and deactivation can unregister them as a pair.
        /// </summary>
        private readonly List<IFlyoutBaseViewModel> _flyoutViewModels;
        private readonly ICalculatedGridFlyoutViewModel _gridFlyout;
        private readonly BindableCollection<MergeResultViewModel> _mergeResults;
        private readonly IMessenger _messenger;
        private readonly ILogger _logger;
        private readonly IPrintOptionsFlyoutViewModel _printOptionsFlyout;
        private readonly ITimingServiceClient _timingServiceClient;
        private readonly IEditMergeResultFlyoutViewModel _editResultFlyout;
        private int _eventId;
        private string _lapsHeading;
        private string _laptimeHeading;
        /// <summary>
        /// Stays false while Initialize is loading, so that setting SelectedBestLaptimeOption
        /// during loading does not start a second recalculation.
        /// </summary>
        private bool _loaded;
        private IDisposable _mergeChangedSubscription;
        /// <summary>
        /// Set by Initialize and read by the notification filters when each event arrives, so the
        /// subscriptions follow whichever merge is currently loaded.
        /// </summary>
        private int _mergeId;
        private MergeInfo _mergeInfo;
        private string _pointsHeading;
        private string _positionHeading;
        private IDisposable _resultChangedSubscription;
        private SelectionItem<GridOption> _selectedBestLaptimeOption;
        private bool _showBestLapOptions;
        private bool _showChampPoints;
        private bool _showGroups;
        private bool _showHeatPoints;
        private bool _showKart;
        private bool _showNumber;
        private bool _showOverallLaps;
        private bool _showOverallLaptime;
        private bool _showOverallPoints;
        private bool _showOverallPosition;
        private bool _showOverallTime;
        private bool _showPercentageDiff;
        private bool _showWarning;
        private string _timesHeading;
        private string _warning;

        public MergeViewModel(ITimingServiceClient timingServiceClient,
            IMessenger messenger,
            ILogger logger,
            IDispatcherScheduler dispatcherScheduler,
            IEditMergeFlyoutViewModel editMergeView,
            IPrintOptionsFlyoutViewModel printOptionsFlyout,
            ICalculatedGridFlyoutViewModel gridFlyout,
            IEditMergeResultFlyoutViewModel editResultFlyout)
        {
            _timingServiceClient = timingServiceClient;
            _messenger = messenger;
            _logger = logger;
            _dispatcherScheduler = dispatcherScheduler;
            _editMergeView = editMergeView;
            _printOptionsFlyout = printOptionsFlyout;
            _gridFlyout = gridFlyout;
            _editResultFlyout = editResultFlyout;
            _flyoutViewModels = new List<IFlyoutBaseViewModel>
            {
                _editMergeView,
                _printOptionsFlyout,
                _gridFlyout,
                _editResultFlyout
            };

            _mergeResults = new BindableCollection<MergeResultViewModel>();
            // The default view wraps _mergeResults, so rows are added through MergeResults.AddNew
            // while the bound grid sees the sort. Sorting by Position is the starting order;
            // SetSortOrder replaces it after each calculation.
            MergeResults = (IEditableCollectionView)CollectionViewSource.GetDefaultView(_mergeResults);
            ((ListCollectionView)MergeResults).SortDescriptions.Add(new SortDescription("Position", ListSortDirection.Ascending));

            // These three ids and items are the only best-lap choices. Initialize selects the one
            // whose Item matches MergeInfo.BestLaptimeOption. If none matches, the selection is
            // null and no best-lap option is sent to the service.
            BestLaptimeOptions = new BindableCollection<SelectionItem<GridOption>>(new SelectionItem<GridOption>[]
            {
                new SelectionItem<GridOption>
                {
                    Id = 1,
                    Item = GridOption.OverallBestTime,
                    Name = "Overall best time"
                },
                new SelectionItem<GridOption>
                {
                    Id = 2,
                    Item = GridOption.PerSessionFastestFirst,
                    Name = "Best in session (fastest session first)"
                },
                new SelectionItem<GridOption>
                {
                    Id = 3,
                    Item = GridOption.PerSessionFastestRow,
                    Name = "Best in session (row by row fastest)"
                }
            });

            MergeActions = new BindableCollection<ActionButtonViewModel>();
            // Start-up defaults: the number column is shown and the kart column is hidden. Nothing
            // in this class changes them afterwards.
            ShowNumber = true;
            ShowKart = false;
        }

        public IObservableCollection<SelectionItem<GridOption>> BestLaptimeOptions { get; }
        public IObservableCollection<ActionButtonViewModel> MergeActions { get; }

        public MergeInfo MergeInfo
        {
            get => _mergeInfo;
            set
            {
                // MergeName, StatusText and both button texts are computed from MergeInfo, so each
                // of them is re-notified whenever MergeInfo changes.
                Set(ref _mergeInfo, value);
                NotifyOfPropertyChange("MergeName");
                NotifyOfPropertyChange("StatusText");
                NotifyOfPropertyChange("ConfirmResultText");
                NotifyOfPropertyChange("GenerateResultText");
            }
        }

        public string MergeName => MergeInfo?.Name ?? string.Empty;
        /// <summary>
        /// A merge with status Complete has already been issued, so the button reads "Re-issue
        /// result". A null or non-complete merge reads "Issue result".
        /// </summary>
        public string ConfirmResultText => MergeInfo != null && MergeInfo.Status == MergeStatus.Complete ? "Re-issue result" : "Issue result";
        public string GenerateResultText => MergeInfo != null && MergeInfo.Status == MergeStatus.Complete ? "Regenerate result" : "Generate result";

        public string StatusText
        {
            get
            {
                // A null MergeInfo, or a status not listed in the switch, falls through to "No
                // result available". For example, Complete with ResultAmended true gives "Result
                // re-issued".
                if (MergeInfo != null)
                    switch (MergeInfo.Status)
                    {
                        case MergeStatus.NoResult:
                            return "No result available";
                        case MergeStatus.Partial:
                            return "Partial result available";
                        case MergeStatus.Official:
                            return "Full result available";
                        case MergeStatus.Complete:
                            return MergeInfo.ResultAmended ? "Result re-issued" : "Result issued";
                    }

                return "No result available";
            }
        }

        public string Warning
        {
            get => _warning;
            set => Set(ref _warning, value);
        }

        public bool ShowWarning
        {
            get => _showWarning;
            set => Set(ref _showWarning, value);
        }

        public bool ShowBestLapOptions
        {
            get => _showBestLapOptions;
            set => Set(ref _showBestLapOptions, value);
        }

        public SelectionItem<GridOption> SelectedBestLaptimeOption
        {
            get => _selectedBestLaptimeOption;
            set
            {
                // Set returns true only when the value really changes. Combined with _loaded, a
                // user change after loading forces a recalculation with the new best-lap option,
                // while the assignment made inside Initialize does not.
                if (Set(ref _selectedBestLaptimeOption, value) && _loaded)
                    RegenerateResult(true, false).NotAwaited(_logger);
            }
        }

        public bool ShowNumber
        {
            get => _showNumber;
            set => Set(ref _showNumber, value);
        }

        public bool ShowKart
        {
            get => _showKart;
            set => Set(ref _showKart, value);
        }

        public bool ShowOverallLaps
        {
            get => _showOverallLaps;
            set => Set(ref _showOverallLaps, value);
        }

        public bool ShowOverallTime
        {
            get => _showOverallTime;
            set => Set(ref _showOverallTime, value);
        }

        public bool ShowOverallLaptime
        {
            get => _showOverallLaptime;
            set => Set(ref _showOverallLaptime, value);
        }

        public bool ShowOverallPoints
        {
            get => _showOverallPoints;
            set => Set(ref _showOverallPoints, value);
        }

        public bool ShowOverallPosition
        {
            get => _showOverallPosition;
            set => Set(ref _showOverallPosition, value);
        }

        public bool ShowPercentageDiff
        {
            get => _showPercentageDiff;
            set => Set(ref _showPercentageDiff, value);
        }

        public bool ShowHeatPoints
        {
            get => _showHeatPoints;
            set => Set(ref _showHeatPoints, value);
        }

        public bool ShowChampPoints
        {
            get => _showChampPoints;
            set => Set(ref _showChampPoints, value);
        }

        public bool ShowGroups
        {
            get => _showGroups;
            set => Set(ref _showGroups, value);
        }

        public string LapsHeading
        {
            get => _lapsHeading;
            set => Set(ref _lapsHeading, value);
        }

        public string TimesHeading
        {
            get => _timesHeading;
            set => Set(ref _timesHeading, value);
        }

        public string LaptimeHeading
        {
            get => _laptimeHeading;
            set => Set(ref _laptimeHeading, value);
        }

        public string PointsHeading
        {
            get => _pointsHeading;
            set => Set(ref _pointsHeading, value);
        }

        public string PositionHeading
        {
            get => _positionHeading;
            set => Set(ref _positionHeading, value);
        }

        public IEditableCollectionView MergeResults { get; }

        public async Task Initialize(int mergeId, int eventId, bool regenerateResult = false)
        {
            // Clearing _loaded first stops the option setter from recalculating while the merge's
            // own settings are being applied.
            _loaded = false;
            _mergeId = mergeId;
            _eventId = eventId;

            // The old merge's state is cleared only after the fetch returns. If the fetch fails,
            // the screen is left empty with a null MergeInfo, so StatusText shows "No result
            // available".
            var mr = await _timingServiceClient.GetMerge(_mergeId);
            MergeInfo = null;
            _mergeResults.Clear();
            MergeActions.Clear();
            ShowWarning = false;
            ShowBestLapOptions = false;

            if (mr.Success)
            {
                MergeInfo = mr.Merge;
                // Columns follow the merge type. Race shows laps and time, laptime-based types
                // show best lap and percentage difference, either points type shows points, and
                // FinishingPosition shows position.
                ShowOverallLaps = MergeInfo.MergeTypeId == MergeType.Race;
                ShowOverallTime = MergeInfo.MergeTypeId == MergeType.Race;
                ShowOverallLaptime = MergeTypeInfo.IsLaptimeBased(MergeInfo.MergeTypeId);
                ShowOverallPoints = MergeInfo.MergeTypeId == MergeType.PointsLowHigh || MergeInfo.MergeTypeId == MergeType.PointsHighLow;
                ShowPercentageDiff = MergeTypeInfo.IsLaptimeBased(MergeInfo.MergeTypeId);
                ShowOverallPosition = MergeInfo.MergeTypeId == MergeType.FinishingPosition;

                ShowHeatPoints = MergeInfo.HeatPointSchemeIds.Any();
                // Champ points need both a champ round and at least one champ point scheme. Heat
                // points need only one or more heat schemes.
                ShowChampPoints = MergeInfo.ChampRound != null && MergeInfo.ChampPointSchemeIds.Any();
                SelectedBestLaptimeOption = BestLaptimeOptions.FirstOrDefault(x => x.Item == MergeInfo.BestLaptimeOption);

                // Headings describe how the session values were combined. Any option other than
                // these three leaves the headings from the previously loaded merge unchanged.
                switch (_mergeInfo.MergeOption)
                {
                    case MergeOptions.BestScore:
                        LapsHeading = "Best laps";
                        TimesHeading = "Best time";
                        LaptimeHeading = "Best lap";
                        PointsHeading = "Best pts";
                        PositionHeading = "Best pos";
                        break;
                    case MergeOptions.Sum:
                        LapsHeading = "Total laps";
                        TimesHeading = "Total time";
                        LaptimeHeading = "Total lap";
                        PointsHeading = "Total pts";
                        PositionHeading = "Total pos";
                        break;
                    case MergeOptions.Average:
                        LapsHeading = "Avg laps";
                        TimesHeading = "Avg time";
                        LaptimeHeading = "Avg lap";
                        PointsHeading = "Avg pts";
                        PositionHeading = "Avg pos";
                        break;
                }

                // The caller's regenerateResult flag becomes the force argument, and the result is
                // never confirmed from here. Notification-driven reloads pass true.
                await RegenerateResult(regenerateResult, false);
                // This also refreshes the grid actions when the calculation failed, because
                // RegenerateResult refreshes them only on success.
                await CheckForDependantGrids();
                _loaded = true;
            }
        }

        private void SetSortOrder()
        {
            var view = (ListCollectionView)MergeResults;
            view.SortDescriptions.Clear();
            // Class and subclass sorts go before Position, so positions are ordered within each
            // group. For example, ResultsByClass true and ResultsBySubClass false gives ClassCode,
            // then Position.
            if (_mergeInfo.ResultsByClass)
                view.SortDescriptions.Add(new SortDescription("ClassCode", ListSortDirection.Ascending));

            if (_mergeInfo.ResultsBySubClass)
                view.SortDescriptions.Add(new SortDescription("SubClass", ListSortDirection.Ascending));

            view.SortDescriptions.Add(new SortDescription("Position", ListSortDirection.Ascending));
        }

        private async Task<bool> RegenerateResult(bool force, bool confirm)
        {
            // A best-lap option is sent only for a laptime-based merge using BestScore with an
            // option selected. For example, choosing id 2 sends PerSessionFastestFirst, while a
            // Sum merge sends null.
            GridOption? bestLap =
                MergeInfo != null
                && MergeTypeInfo.IsLaptimeBased(MergeInfo.MergeTypeId)
                && MergeInfo.MergeOption == MergeOptions.BestScore
                && SelectedBestLaptimeOption != null
                    ? SelectedBestLaptimeOption.Item
                    : default(GridOption?);

            // Here force asks the service to recalculate, and confirm asks it to issue the result.
            // ConfirmResult passes confirm true.
            var r = await _timingServiceClient.CalculateMergeResult(_eventId, _mergeId, force, confirm, bestLap);

            if (r.Success)
            {
                _mergeResults.Clear();
                ShowGroups = r.HasQualifyingGroups;

                if (r.SessionPctDiffExceeded)
                {
                    // N2 gives two decimals, so a difference of 1.234 reads "1.23%". Whether the
                    // warning is shown depends on the returned threshold being above 100, but the
                    // best-lap options are always shown in this case.
                    Warning = $"There is a {r.SessionPercentageDiff:N2}% difference between session best laps";
                    ShowWarning = r.QualifyingSessionPercentageThreshold > 100;
                    ShowBestLapOptions = true;
                }
                else if (r.Warnings.Length > 0)
                {
                    Warning = r.Warnings[0];
                    ShowWarning = true;
                }
                else
                {
                    // With no warnings at all, both the banner and the best-lap selector are
                    // hidden.
                    ShowWarning = false;
                    ShowBestLapOptions = false;
                }

                foreach (var competitor in r.Result)
                {
                    // AddNew creates each row inside the collection view itself. CommitNew runs
                    // once after the loop to close the pending add before the sort order is
                    // rebuilt.
                    var vm = (MergeResultViewModel) MergeResults.AddNew();
                    UpdateMergeResult(vm, competitor);
                }

                MergeResults.CommitNew();
                SetSortOrder();
                await CheckForDependantGrids();
                return true;
            }

            return false;
        }

        private async Task CheckForDependantGrids()
        {
            // Grid actions are offered only once the result has been issued. Otherwise any buttons
            // left from an earlier state are removed.
            if (MergeInfo == null || MergeInfo.Status != MergeStatus.Complete)
            {
                MergeActions.Clear();
                return;
            }

            try
            {
                var response = await _timingServiceClient.GetSessionsRequiringGrids(_eventId, null, _mergeId);
                if (response.Success)
                {
                    MergeActions.Clear();
                    // Each session needing grids becomes one button. Clicking it opens the grid
                    // flyout for that entry's dependant sessions, and entries marked dirty are
                    // highlighted.
                    MergeActions.AddRange(response.GridsToGenerate.Select(s => new ActionButtonViewModel(async () => await GenerateGrid(s.DependantSessions))
                    {
                        Text = $"Generate grids for {s.Name}",
                        Highlight = s.IsDirty
                    }));
                }
            }
            catch (Exception)
            {
                //ignored
            }
        }

        private async Task GenerateGrid(SessionInfo[] sessionIds)
        {
            try
            {
                // Only the session ids are passed on. PrintGrids is handed over as the callback
                // the flyout uses to print what it generated.
                await _gridFlyout.Show(_eventId, sessionIds.Select(s => s.SessionId).ToArray(), PrintGrids);
            }
            catch (Exception)
            {
                //ignored
            }
        }

        private async Task PrintGrids(int[] sessionIds)
        {
            try
            {
                var evSettings = await _timingServiceClient.GetEventSettings(_eventId);
                // The event's default grid report format preselects the format. The print callback
                // later reads whatever format the user chose on po.
                var po = new PrintGridOptionsViewModel(evSettings.EventSettings.DefaultGridReportFormat);
                await _printOptionsFlyout.Show("Grids", ReportTypeInfo.Grid, true, po, async (pdf, copies) =>
                {
                    var result = await _timingServiceClient.Reports.PrintGrid(sessionIds, po.SelectedGridFormat.Item, pdf, copies);
                    // A successful print re-queries the sessions needing grids, so the buttons and
                    // their dirty highlighting update.
                    if (result.Success) await CheckForDependantGrids();

                    return result;
                });
            }
            catch (Exception)
            {
                //ignored
            }
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            // Both streams are filtered to the loaded merge and observed on the dispatcher
            // scheduler, because Initialize changes UI-bound collections. Each event reloads with
            // a forced recalculation, using the ids carried by the event.
            _resultChangedSubscription =
                _timingServiceClient.MergeResultChanged
                    .Where(x => x.MergeId == _mergeId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x => { await Initialize(x.MergeId, x.EventId, true); });

            _mergeChangedSubscription =
                _timingServiceClient.MergeUpdated
                    .Where(x => x.MergeId == _mergeId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x => { await Initialize(x.MergeId, x.EventId, true); });

            // Each flyout is registered while this screen is active. OnDeactivate sends the
            // matching unregister for each one.
            _flyoutViewModels.ForEach(vm => _messenger.Send(new RegisterFlyout
                {
                    FlyoutViewModel = vm
                }));
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);

            // Releasing the subscriptions stops reloads while the screen is inactive. The next
            // OnActivate creates new ones.
            _resultChangedSubscription.SafeDispose();
            _mergeChangedSubscription.SafeDispose();

            _flyoutViewModels.ForEach(vm =>
                _messenger.Send(new UnregisterFlyout
                {
                    FlyoutViewModel = vm
                }));
        }

        private void UpdateMergeResult(MergeResultViewModel vm, MergeResultInfo mr)
        {
            vm.MergeResultId = mr.MergeResultId;
            vm.EventCompetitorId = mr.EventCompetitorId;
            // The row's Position is the class position, which is what SetSortOrder sorts by last.
            vm.Position = mr.ClassPosition;
            vm.CompetitorNumber = mr.Number;
            vm.CompetitorName = mr.Name;
            vm.ClassCode = mr.CompetitorClass;
            vm.SubClass = mr.CompetitorSubClass;
            vm.OverallResult = mr.OverallResult;
            vm.OverallLaps = mr.OverallLaps;
            vm.OverallTime = mr.OverallRaceTime;
            vm.OverallLaptime = mr.OverallLaptime;
            vm.OverallPoints = mr.OverallPoints;
            vm.OverallPosition = mr.OverallPosition;
            vm.PercentageDiff = mr.PercentageDiff;
            vm.TiebreakText = mr.TiebreakText;
            vm.Points = mr.HeatPoints;
            vm.ChampPoints = mr.ChampPoints;
            vm.Group = mr.Group;
            vm.Breakdown = mr.Breakdown;
            vm.OriginalPoints = mr.OriginalPoints;
            vm.AdjustedPoints = mr.AdjustedPoints;
            vm.OriginalChampPoints = mr.OriginalChampPoints;
            vm.AdjustedChampPoints = mr.AdjustedChampPoints;
            vm.Comment = mr.Comment;

            vm.NotifyOfPropertyChange("UpdateMergeResult");
        }

        public void EditMerge()
        {
            // false opens the flyout in edit mode, while CopyMerge passes true for a copy.
            // MultiEvent defaults to false when no merge is loaded.
            _editMergeView.Show(_eventId, _mergeId, false, _mergeInfo?.MultiEvent ?? false);
        }

        public void CopyMerge()
        {
            _editMergeView.Show(_eventId, _mergeId, true, _mergeInfo?.MultiEvent ?? false);
        }

        public async Task RegenerateResult()
        {
                // This parameterless overload lets the view invoke it directly. It always forces a
                // recalculation without issuing the result.
                await RegenerateResult(true, false);
        }

        public async Task EditMergeResult(MergeResultViewModel vm)
        {
            await _editResultFlyout.Show(_eventId, _mergeId, vm, true);
        }

        public async Task ConfirmResult()
        {
            try
            {
                // Recalculation and issuing happen in one call with force false. The print dialog
                // opens only if the service reports success.
                if (await RegenerateResult(false, true))
                {
                    await CheckForDependantGrids();
                    await Print();
                }
            }
            catch (Exception)
            {
                //ignored
            }
        }

        public async Task Print()
        {
            try
            {
                // The print options start from the percentage-difference column's visibility. The
                // callback reads ShowPercentageDiff and the chosen cutoff when printing runs.
                var opts = new PrintMergeOptionsViewModel(ShowPercentageDiff);
                await _printOptionsFlyout.Show("Merge Result", ReportTypeInfo.Result, true, opts, async (pdf, copies) =>
                {
                    return await _timingServiceClient.Reports.PrintMergeResult(_mergeId, _eventId, pdf, copies,
                        ShowPercentageDiff, opts.PercentageDiffCutoff);
                });
            }
            catch (Exception)
            {
                //ignored
            }
        }
    }
}
