/*
 * Backs a side flyout that shows a generated starting grid for an event's sessions and lets the
 * user change how it is calculated. Show asks the timing service for the saved grid and the lists
 * of grid types and tiebreaks, and ReloadGridView copies the response into the bindable settings,
 * selections and grid rows, recording each loaded setting as an original. CanApplyChanges compares
 * the current settings with those originals, and ApplyChanges sends them back to the service
 * through ReloadGrid and redisplays the result. Closing with unapplied changes raises an overlay,
 * and its apply or discard handler completes the task that CanClose returned. The class order list
 * is reordered by drag and drop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using ObriNo.Core.Enums;
using ObriNo.UI.CommonViewModels;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using GongSolutions.Wpf.DragDrop;
using MahApps.Metro.Controls;
using RaceManagement.Core.Model.Grids;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Acts as the flyout's view model and also as the drop target and drag source for the class
    /// order list, so its drag handlers only ever act on OrderedClass items.
    /// </summary>
    public class CalculatedGridFlyoutViewModel : FlyoutBaseViewModel, ICalculatedGridFlyoutViewModel, IDropTarget, IDragSource
    {
        private readonly ITimingServiceClient _timingServiceClient;
        /// <summary>
        /// Holds the pending answer to a close request. CanClose creates a new one on each call,
        /// and ExitApplyChanges or ExitDiscardChanges completes it.
        /// </summary>
        private TaskCompletionSource<bool> _confirmExitActionTask;
        /// <summary>
        /// Event id, session ids and print callback are kept from the last Show call, because
        /// ApplyChanges and Print run later without them.
        /// </summary>
        private int _eventId;
        private int _numberOfCompetitors;
        /// <summary>
        /// The original fields hold the settings from the last successful load and form the
        /// baseline that CanApplyChanges and ReloadGrid compare against.
        /// </summary>
        private GridOption? _originalGridOption;
        private int _originalGridTypeId;
        private bool _originalSplitByClass;
        private bool _originalSplitBySubClass;
        private int _originalTiebreakId;
        private Func<int[], Task> _printCallback;
        private SelectionItem<GridOption> _selectedGridOption;
        private GridTypeInfo _selectedGridType;
        private GridTiebreakInfo _selectedTiebreak;
        private int[] _sessionIds;
        private bool _showGridOptionSelection;
        private bool _showOverlay;
        private bool _splitByClass;
        private string _warning;
        /// <summary>
        /// The backing list for the grid rows. The view exposes it only through the Grid collection
        /// view, so every change to it is followed by Grid.Refresh to reapply grouping and sorting.
        /// </summary>
        private readonly IObservableCollection<GridSlotViewModel> _grid = new BindableCollection<GridSlotViewModel>();
        private bool _splitBySubClass;
        private string _error;
        private bool _showClassOrderPanel;
        private string[] _originalClassOrder;

        public CalculatedGridFlyoutViewModel(ITimingServiceClient timingServiceClient) : base("CalculatedGrid", "Generate Grid", Position.Left)
        {
            _timingServiceClient = timingServiceClient;
            // Grid is the default collection view over _grid, so a list control bound to it shares
            // the grouping and sorting set up here.
            Grid = CollectionViewSource.GetDefaultView(_grid);
            Grid.GroupDescriptions.Clear();
            // Rows are grouped by session and sorted by session order, then by grid position
            // within each session.
            Grid.GroupDescriptions.Add(new PropertyGroupDescription { PropertyName = "SessionName" });
            Grid.SortDescriptions.Clear();
            Grid.SortDescriptions.Add(new SortDescription("SessionSequence", ListSortDirection.Ascending));
            Grid.SortDescriptions.Add(new SortDescription("Position", ListSortDirection.Ascending));
            SessionSettings = new BindableCollection<SessionSettingsViewModel>();
            GridTypes = new BindableCollection<GridTypeInfo>();
            Tiebreaks = new BindableCollection<GridTiebreakInfo>();
            QualifyingSessions = new BindableCollection<QualifyingSessionViewModel>();
            ClassOrder = new BindableCollection<OrderedClass>();
            // The three grid options are fixed here and do not come from the service;
            // ReloadGridView matches the saved option against their Item values.
            GridOptions = new BindableCollection<SelectionItem<GridOption>>(new[]
            {
                new SelectionItem<GridOption>{Id = 1, Item = GridOption.OverallBestTime, Name = "Overall best time"},
                new SelectionItem<GridOption>{Id = 2, Item = GridOption.PerSessionFastestFirst, Name = "Best in session (fastest session first)"},
                new SelectionItem<GridOption>{Id = 3, Item = GridOption.PerSessionFastestRow, Name = "Best in session (row by row fastest)"},
            });
        }

        public bool ShowOverlay
        {
            get => _showOverlay;
            set => Set(ref _showOverlay, value);
        }

        public IObservableCollection<SessionSettingsViewModel> SessionSettings { get; }
        public IObservableCollection<QualifyingSessionViewModel> QualifyingSessions { get; }
        public IObservableCollection<GridTypeInfo> GridTypes { get; }
        public IObservableCollection<GridTiebreakInfo> Tiebreaks { get; }
        public IObservableCollection<SelectionItem<GridOption>> GridOptions { get; }

        public ICollectionView Grid { get; }

        public string Warning
        {
            get => _warning;
            set
            {
                Set(ref _warning, value);
                // ShowWarning is computed from Warning and has no setter of its own, so its change
                // is raised by hand here; Error and ShowError below work the same way.
                NotifyOfPropertyChange("ShowWarning");
            }
        }

        public bool ShowWarning => !string.IsNullOrWhiteSpace(Warning);

        public string Error
        {
            get => _error;
            set
            {
                Set(ref _error, value);
                NotifyOfPropertyChange("ShowError");
            }
        }

        public bool ShowError => !string.IsNullOrWhiteSpace(Error);

        public bool SplitByClass
        {
            get => _splitByClass;
            set
            {
                Set(ref _splitByClass, value);
                // The split flag is one of the values CanApplyChanges compares, so the button
                // state is re-evaluated when it changes.
                NotifyOfPropertyChange(() => CanApplyChanges);
            }
        }

        public bool SplitBySubClass 
        {
            get => _splitBySubClass;
            set => Set(ref _splitBySubClass, value);
        }

        public int NumberOfCompetitors
        {
            get => _numberOfCompetitors;
            set
            {
                Set(ref _numberOfCompetitors, value);
                // TotalCompetitors is derived from this count, for example 24 gives "24
                // competitors", so it is notified along with it.
                NotifyOfPropertyChange("TotalCompetitors");
            }
        }

        public IObservableCollection<OrderedClass> ClassOrder { get; }

        public bool ShowClassOrderPanel
        {
            get => _showClassOrderPanel;
            set => Set(ref _showClassOrderPanel, value);
        }

        public string TotalCompetitors => $"{NumberOfCompetitors} competitors";

        public GridTypeInfo SelectedGridType
        {
            get => _selectedGridType;
            set
            {
                // Every selection setter raises CanApplyChanges, because the button depends both
                // on what is selected and on whether it differs from the loaded original.
                Set(ref _selectedGridType, value);
                NotifyOfPropertyChange("CanApplyChanges");
                // Grid type 1 needs a grid option, so picking it without one selects the first
                // option.
                if (value?.GridTypeId == GridType.QualifyingPosition && SelectedGridOption == null)
                {
                    SelectedGridOption = GridOptions.FirstOrDefault();
                }
            }
        }

        public GridTiebreakInfo SelectedTiebreak
        {
            get => _selectedTiebreak;
            set
            {
                Set(ref _selectedTiebreak, value);
                NotifyOfPropertyChange("CanApplyChanges");
            }
        }

        public SelectionItem<GridOption> SelectedGridOption
        {
            get => _selectedGridOption;
            set
            {
                Set(ref _selectedGridOption, value);
                NotifyOfPropertyChange("CanApplyChanges");
            }
        }

        public bool ShowGridOptionSelection
        {
            get => _showGridOptionSelection;
            set => Set(ref _showGridOptionSelection, value);
        }

        public bool CanApplyChanges
        {
            get
            {
                // Any grid type other than 4 or 5 also needs a tiebreak, so with an incomplete
                // selection the button stays disabled. With a complete selection it is enabled
                // only if something differs from the last loaded grid.
                if (SelectedGridType == null || (SelectedGridType.GridTypeId != 5 && SelectedGridType.GridTypeId != 4 && SelectedTiebreak == null))
                {
                    return false;
                }

                // Returns true on the first difference found. For example, with a loaded grid type
                // of 2 and grid type 4 now selected, the grid type check alone enables the button.
                // When no original class order was loaded, the class order is left out of the
                // comparison.
                return _originalSplitByClass != SplitByClass
                       || _originalSplitBySubClass != SplitBySubClass
                       || (_originalClassOrder != null && !_originalClassOrder.SequenceEqual(ClassOrder.Select(c => c.Code)))
                       || SessionSettings.Any(x => x.OriginalQualifiers != x.NumberOfQualifiers || x.OriginalNumberToPromote != x.NumberToPromote)
                       || (SelectedGridType != null && _originalGridTypeId != SelectedGridType.GridTypeId)
                       || (SelectedTiebreak != null && _originalTiebreakId != SelectedTiebreak.TiebreakId)
                       || (SelectedGridOption != null && SelectedGridOption.Item != _originalGridOption);
            }
        }

        /// <summary>
        /// Must be called before ApplyChanges or Print, because it stores the event, sessions and
        /// callback they use.
        /// </summary>
        public async Task Show(int eventId, int[] sessionIds, Func<int[], Task> printCallback)
        {
            try
            {
                _eventId = eventId;
                _sessionIds = sessionIds;
                _printCallback = printCallback;
                // The old grid and settings are cleared before the request, so nothing stale stays
                // on screen if the call fails. The empty catch below then still opens the panel.
                _grid.Clear();
                Grid.Refresh();
                SessionSettings.Clear();
                QualifyingSessions.Clear();
                ShowOverlay = false;
                // With no settings passed, the service returns the grid with its saved settings
                // together with the lists of grid types and tiebreaks to choose from.
                var result = await _timingServiceClient.CalculateGrid(eventId, sessionIds);
                GridTypes.Clear();
                if (result.GridTypes != null)
                {
                    GridTypes.AddRange(result.GridTypes);
                }
                Tiebreaks.Clear();
                if (result.GridTiebreaks != null)
                {
                    Tiebreaks.AddRange(result.GridTiebreaks);
                }
                ReloadGridView(result);
                // The error text is set after ReloadGridView, so it stays in place even if that
                // method changes other state.
                Error = string.IsNullOrWhiteSpace(result.Error)
                    ? null
                    : "Unable to generate grid: " + result.Error;
            }
            catch (Exception)
            {
            }

            // Opens the panel even after an exception, so the user sees it in its cleared state
            // rather than getting nothing.
            IsOpen = true;
        }

        private async Task ReloadGrid(int eventId, int[] sessionIds, bool? splitByClass, bool? splitBySubClass, IEnumerable<SessionGridSettingsInfo> sessionGridSettings, int? gridType, int? tiebreak, GridOption? gridOption)
        {
            // Snapshot of the class codes in their current display order, which the call below may
            // send back.
            var newClassOrder = ClassOrder.Select(c => c.Code).ToArray();
            var result = await _timingServiceClient.CalculateGrid(
                eventId,
                sessionIds,
                splitByClass,
                splitBySubClass,
                _originalSplitByClass != splitByClass || _originalSplitBySubClass != SplitBySubClass || _originalClassOrder == null || _originalClassOrder.SequenceEqual(newClassOrder) ? null : newClassOrder,
                sessionGridSettings.ToArray(),
                gridType,
                tiebreak,
                gridOption);
            if (result.Success)
            {
                ReloadGridView(result);
                Error = null;
            }
            else
            {
                // On failure the grid is emptied but the settings stay as the user left them, so
                // they can be corrected and applied again.
                _grid.Clear();
                Grid.Refresh();
                Error = "Unable to generate grid: " + result.Error;
            }
        }

        private void ReloadGridView(CalculateGridArgs.Response gridResult)
        {
            // When the response has no sessions, the settings, selections and originals keep their
            // earlier values, and only the qualifying sessions, warning, option flag and rows
            // below are replaced.
            if (gridResult.Grid != null && gridResult.Grid.Any())
            {
                var s = gridResult.Grid.First();
                // The first session supplies the split flags and the grid type, tiebreak and
                // option for the whole response; the later sessions are assumed to share them.
                _originalSplitByClass = s.SplitByClass;
                _originalSplitBySubClass = s.SplitBySubClass;
                // These originals are the baseline CanApplyChanges compares against, so they are
                // reset on every successful reload and the user's edits become the new starting
                // point.
                _originalClassOrder = gridResult.GridClassOrder;
                SplitByClass = s.SplitByClass;
                SplitBySubClass = s.SplitBySubClass;
                NumberOfCompetitors = gridResult.NumberOfCompetitors;
                // The class order panel is shown only for a multi-class grid that has at least one
                // class in its order.
                ShowClassOrderPanel = gridResult.IsMutiClass && gridResult.GridClassOrder.Length > 0;
                ClassOrder.Clear();
                ClassOrder.AddRange(gridResult.GridClassOrder.Select(c => new OrderedClass(c)));
                SessionSettings.Clear();
                // Each session gets one editable row. With MaxInRace 30 and NumberOfQualifiers 8,
                // OriginalQualifiers is 22 and OriginalNumberToPromote is 8; when
                // NumberOfQualifiers is above MaxInRace, the Math.Max call keeps it at 0.
                // ShowNumberToPromote is true for every session but the last, so with three
                // sessions the first two show it.
                SessionSettings.AddRange(gridResult.Grid.Select((x, ix) => new SessionSettingsViewModel
                    {
                        SessionId = x.SessionId,
                        SessionName = x.SessionName,
                        OriginalQualifiers = Math.Max((x.MaxInRace - x.NumberOfQualifiers), 0),
                        OriginalNumberToPromote = x.NumberOfQualifiers,
                        ShowNumberToPromote = ix < gridResult.Grid.Length - 1,
                        ValueChanged = () => NotifyOfPropertyChange(() => CanApplyChanges)
                    }));
                _originalGridTypeId = s.GridTypeId;
                _originalTiebreakId = s.GridTiebreakId;
                _originalGridOption = s.GridOption;
                // The option is restored before the grid type, so the grid type setter finds an
                // option already chosen and only falls back to the first one when the saved option
                // matches none.
                SelectedGridOption = GridOptions.FirstOrDefault(x => x.Item == _originalGridOption);
                SelectedGridType = GridTypes.FirstOrDefault(x => x.GridTypeId == s.GridTypeId);
                SelectedTiebreak = Tiebreaks.FirstOrDefault(x => x.TiebreakId == s.GridTiebreakId);
            }
            
            QualifyingSessions.Clear();
            if (gridResult.QualifyingSessions != null)
            {
                QualifyingSessions.AddRange(gridResult.QualifyingSessions.Select(s => new QualifyingSessionViewModel(s)));
            }
            // Cleared first so a warning from an earlier load does not carry over when none of the
            // checks below set one.
            Warning = null;


            if (gridResult.QualifyingSessions != null)
            {
                var sessionsNotConfirmed = gridResult.QualifyingSessions.Where(s => s.Status != SessionState.ResultConfirmed).ToList();
                // One unconfirmed session and several get differently worded messages. The
                // service's own warning is shown below only when no session is unconfirmed.
                if (sessionsNotConfirmed.Count == 1)
                {
                    Warning = $"{sessionsNotConfirmed[0].FullName} has not been confirmed.  Please confirm, then regenerate grid";
                }
                else if (sessionsNotConfirmed.Count > 1)
                {
                    // For example, two unconfirmed sessions named Q1 and Q2 give "Q1,Q2 have not
                    // been confirmed. Please confirm, then regenerate grid".
                    Warning = $"{string.Join(",", sessionsNotConfirmed.Select(s => s.FullName))} have not been confirmed. Please confirm, then regenerate grid";
                }
            }

            if (string.IsNullOrWhiteSpace(Warning))
            {
                Warning = gridResult.WarningMessage;
            }

            // The option selector appears only when the sessions' times differ by more than the
            // 101 percent margin the service reports.
            ShowGridOptionSelection = gridResult.SessionDifferenceExceeds101Percent;
            
            _grid.Clear();
            // Each qualification of each session becomes one row, and SessionSequence is the
            // session's index in the response, which is what the sort orders groups by. A class
            // "GT" with an empty subclass gives "GT" after the trim. A SessionIndex of 0 or less
            // shows as empty, and a Percentage of 101.234 shows as "101.23%", while any value
            // below 1 shows as empty.
            _grid.AddRange((gridResult.Grid ?? new SessionGridInfo[0])
                .Select((s, i) => new {s, i})
                .SelectMany(x => x.s.Qualifications, (x, q) => new GridSlotViewModel
                {
                    SessionId = x.s.SessionId,
                    SessionName = x.s.SessionName,
                    SessionSequence = x.i,
                    Position = q.Position,
                    Name = q.CompetitorName,
                    Number = q.CompetitorNumber,
                    ClassCode = (q.CompetitorClassCode + " " + q.CompetitorSubClassCode).Trim(),
                    Qualification = q.Qualification,
                    SessionIndex = q.SessionIndex > 0 ? q.SessionIndex.ToString() : string.Empty,
                    Percentage = q.Percentage < 1d ? string.Empty : $"{q.Percentage:0.00}%",
                }));
            Grid.Refresh();
        }

        public async Task Print()
        {
            // Closes the panel before printing, so printing happens with the flyout out of the
            // way.
            IsOpen = false;
            if (_printCallback != null)
            {
                // Only sessions that actually have rows in the grid are passed on for printing,
                // each id once.
                await _printCallback(_grid.Select(g => g.SessionId).Distinct().ToArray());
            }
        }

        public async Task ApplyChanges()
        {
            try
            {
                // Builds one settings entry per session row from the current edits; both counts
                // are narrowed to short for the service contract.
                var sessionGridSettings = SessionSettings
                    .Select(x => new SessionGridSettingsInfo {SessionId = x.SessionId, AutoQualifiers = (short) x.NumberOfQualifiers, NumberToPromote = (short) x.NumberToPromote })
                    .ToArray();
                // Grid types 4 and 5 can be chosen without a tiebreak, and in that case 0 is sent.
                var tiebreakId = SelectedTiebreak?.TiebreakId ?? 0;
                // The grid option is sent only while the option selector is shown; otherwise null
                // is passed and the service gets no option.
                await ReloadGrid(_eventId, _sessionIds, SplitByClass, SplitBySubClass, sessionGridSettings, SelectedGridType.GridTypeId,
                    tiebreakId, ShowGridOptionSelection ? (GridOption?)SelectedGridOption.Item : null);
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Returns a task that the caller awaits; a result of true lets the flyout close and false
        /// keeps it open.
        /// </summary>
        protected override Task<bool> CanClose()
        {
            // Closing waits on this task. It completes at once when nothing has changed; otherwise
            // it waits until the overlay's apply or discard completes it.
            _confirmExitActionTask = new TaskCompletionSource<bool>();
            if (CanApplyChanges)
            {
                ShowOverlay = true;
            }
            else
            {
                _confirmExitActionTask.SetResult(true);
            }
            return _confirmExitActionTask.Task;
        }

        public async Task ExitApplyChanges()
        {
            ShowOverlay = false;
            await ApplyChanges();
            // The close completes only if applying left no error; a failed apply keeps the panel
            // open with its error and the user's settings.
            _confirmExitActionTask.SetResult(!ShowError);
        }

        public void ExitDiscardChanges()
        {
            ShowOverlay = false;
            // Discarding closes without sending anything, and the unapplied edits stay in the view
            // model until the next Show clears them.
            _confirmExitActionTask.SetResult(true);
        }

        /// <summary>
        /// Holds one session's editable qualifier and promotion counts beside the values they were
        /// loaded with, so CanApplyChanges can compare each pair.
        /// </summary>
        public class SessionSettingsViewModel : NotifyObject
        {
            private int _numberOfQualifiers;
            private int _numberToPromote;

            private int _originalNumberToPromote;
            private int _originalQualifiers;
            private bool _showNumberToPromote;
            public int SessionId { get; set; }
            public string SessionName { get; set; }

            public int OriginalQualifiers
            {
                get => _originalQualifiers;
                set
                {
                    _originalQualifiers = value;
                    // Setting an original also resets the editable value, which raises
                    // ValueChanged through the setter.
                    NumberOfQualifiers = value;
                }
            }
            public int NumberOfQualifiers
            {
                get => _numberOfQualifiers;
                set
                {
                    Set(ref _numberOfQualifiers, value);
                    OnValueChanged();
                }
            }

            public int OriginalNumberToPromote 
            {
                get => _originalNumberToPromote;
                set
                {
                    _originalNumberToPromote = value;
                    NumberToPromote = value;
                }
            }

            public int NumberToPromote
            {
                get => _numberToPromote;
                set
                {
                    Set(ref _numberToPromote, value);
                    OnValueChanged();
                }
            }

            public bool ShowNumberToPromote
            {
                get => _showNumberToPromote;
                set => Set(ref _showNumberToPromote, value);
            }

            /// <summary>
            /// Callback the parent uses to re-evaluate CanApplyChanges. The parent's object
            /// initializer assigns it after the originals, so setting them during construction
            /// raises nothing.
            /// </summary>
            public Action ValueChanged { get; set; }

            private void OnValueChanged()
            {
                ValueChanged?.Invoke();
            }
        }

        /// <summary>
        /// Only a drag of an OrderedClass over another OrderedClass gets a highlight and a move
        /// effect; for any other target or data, no effect is set here.
        /// </summary>
        public void DragOver(IDropInfo dropInfo)
        {
            if (!(dropInfo.TargetItem is OrderedClass))
            {
                return;
            }

            if (dropInfo.Data is OrderedClass)
            {
                dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                dropInfo.Effects = DragDropEffects.Move;
            }
        }

        /// <summary>
        /// Worked example with order A,B,C,D: dragging A onto InsertIndex 3 gives 3 - 1 = 2,
        /// removing A leaves B,C,D and inserting at 2 gives B,C,A,D. Dragging D onto InsertIndex 0
        /// gives 0, and the result is D,A,B,C. The reorder changes only ClassOrder; the new order
        /// is sent when changes are applied.
        /// </summary>
        public void Drop(IDropInfo dropInfo)
        {
            if (!(dropInfo.TargetItem is OrderedClass))
            {
                return;
            }

            var ev = dropInfo.Data as OrderedClass;
            if (ev != null)
            {
                // InsertIndex counts the list with the item still in it, so it is taken down by one
                // when the item sat above it; an index past the end appends the item instead.
                var insertIndex = dropInfo.InsertIndex - (ClassOrder.IndexOf(ev) < dropInfo.InsertIndex ? 1 : 0);
                ClassOrder.Remove(ev);

                if (insertIndex >= ClassOrder.Count)
                {
                    ClassOrder.Add(ev);
                }
                else
                {
                    ClassOrder.Insert(insertIndex, ev);
                }
            }
        }

        /// <summary>
        /// Leaves the start of the drag to the library's default handler once CanStartDrag has
        /// allowed it.
        /// </summary>
        public void StartDrag(IDragInfo dragInfo)
        {
            GongSolutions.Wpf.DragDrop.DragDrop.DefaultDragHandler.StartDrag(dragInfo);
        }

        /// <summary>
        /// Only class order entries can be dragged, which keeps drags from the grid rows and the
        /// other lists out of the drop handling.
        /// </summary>
        public bool CanStartDrag(IDragInfo dragInfo)
        {
            return dragInfo.SourceItem is OrderedClass;
        }

        public void Dropped(IDropInfo dropInfo)
        {
        }

        public void DragCancelled()
        {
        }

        /// <summary>
        /// Returning false reports the exception as not handled by this view model.
        /// </summary>
        public bool TryCatchOccurredException(Exception exception)
        {
            return false;
        }
    }

    /// <summary>
    /// One row of the displayed grid. Its values are set once when ReloadGridView builds it,
    /// SessionName is what the rows are grouped by, and SessionSequence and Position are what they
    /// are sorted by.
    /// </summary>
    public class GridSlotViewModel : NotifyObject
    {
        public int SessionId { get; set; }
        public string SessionName { get; set; }
        public int SessionSequence { get; set; }
        public int Position { get; set; }
        public string ClassCode { get; set; }
        public string Number { get; set; }
        public string Name { get; set; }
        public string Qualification { get; set; }
        public string Breakdown { get; set; }
        public string SessionIndex { get; set; }
        public string Percentage { get; set; }
    }
}
