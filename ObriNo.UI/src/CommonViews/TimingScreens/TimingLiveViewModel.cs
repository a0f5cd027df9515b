/*
 * Drives the live timing screen by keeping CurrentResults, a list of rows ordered by position, in
 * step with results from the timing service client. InitializeForSession must run first: it
 * records the session id, event id, groups, precision and kart-update callback that the other
 * methods rely on. OnActivate subscribes to result, tyre and competitor notifications filtered by
 * those ids, moves them onto the dispatcher and asks the client to resynchronize; OnDeactivate and
 * Dispose release those subscriptions. Drag and drop lets karts and mapped transponders be dropped
 * on rows, and the actual allocation is handed to the two delegates given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Timing;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using GongSolutions.Wpf.DragDrop;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public class TimingLiveViewModel : ScreenEx, ITimingView, IDropTarget, IDragSource, IDisposable
    {
        /// <summary>
        /// Allocation work lives with the caller; Drop only picks which delegate to await.
        /// </summary>
        readonly Func<ICompetitorStatusViewModel, KartViewModel, Task> _allocateKart;
        readonly Func<ICompetitorStatusViewModel, MappedTransponderViewModel, Task> _allocateTxMappedKart;
        readonly IDispatcherScheduler _dispatcherScheduler;
        readonly ILogger _logger;
        /// <summary>
        /// Filled by OnActivate and emptied by both OnDeactivate and Dispose, so activating the
        /// screen again does not stack duplicate handlers.
        /// </summary>
        readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        readonly ITimingServiceClient _timingServiceClient;
        readonly ITimingSettings _timingSettings;
        /// <summary>
        /// Stays zero until InitializeForSession runs, and the notification filters compare against
        /// it.
        /// </summary>
        int _eventId;

        CompetitorGroupInfo[] _groups;
        int _sessionId;
        bool _showClass;
        bool _showGridColumn;
        bool _showKart;

        bool _showNumber;
        bool _showPitStops;
        bool _showSector1Column;
        bool _showSector2Column;
        bool _showSector3Column;
        bool _showSubClass;
        bool _showTeamDriverColumn;
        bool _showTyresColumn;

        TimeStampPrecisionInfo _timestampPrecision;
        /// <summary>
        /// Called without a null check by MapCompetitorResult and UpdateKartAssignment, so
        /// InitializeForSession must run before any result or kart assignment arrives.
        /// </summary>
        Action<ICompetitorStatusViewModel, IReadOnlyCollection<KartSummaryInfo>> _updateCompetitorKarts;
        bool _useTxMap;

        public TimingLiveViewModel(ITimingServiceClient timingServiceClient, IDispatcherScheduler dispatcherScheduler,
            ITimingSettings timingSettings, ILogger logger,
            Func<ICompetitorStatusViewModel, KartViewModel, Task> allocateKart,
            Func<ICompetitorStatusViewModel, MappedTransponderViewModel, Task> allocateTxMappedKart)
        {
            _timingServiceClient = timingServiceClient;
            _dispatcherScheduler = dispatcherScheduler;
            _timingSettings = timingSettings;
            _logger = logger;
            _allocateKart = allocateKart;
            _allocateTxMappedKart = allocateTxMappedKart;
            CurrentResults = new BindableCollection<CompetitorResultViewModel>();
        }

        /// <summary>
        ///     Return the current results that are collated in the screen
        /// </summary>
        public IObservableCollection<CompetitorResultViewModel> CurrentResults { get; }

        /// <summary>
        /// Set from the session groups on initialisation, then recomputed from the classes seen in
        /// each available result.
        /// </summary>
        bool HighlightTesters { get; set; }

        public bool ShowSubClass
        {
            get { return _showSubClass; }
            set { Set(ref _showSubClass, value); }
        }

        public bool ShowKart
        {
            get { return _showKart; }
            set { Set(ref _showKart, value); }
        }

        public bool ShowClass
        {
            get { return _showClass; }
            set { Set(ref _showClass, value); }
        }

        public bool ShowTeamDriverColumn
        {
            get { return _showTeamDriverColumn; }
            set { Set(ref _showTeamDriverColumn, value); }
        }

        public bool ShowPitStops
        {
            get { return _showPitStops; }
            set { Set(ref _showPitStops, value); }
        }

        public bool ShowSector3Column
        {
            get { return _showSector3Column; }
            set { Set(ref _showSector3Column, value); }
        }

        public bool ShowSector2Column
        {
            get { return _showSector2Column; }
            set { Set(ref _showSector2Column, value); }
        }

        public bool ShowSector1Column
        {
            get { return _showSector1Column; }
            set { Set(ref _showSector1Column, value); }
        }

        public bool ShowGridColumn
        {
            get { return _showGridColumn; }
            set { Set(ref _showGridColumn, value); }
        }

        public bool ShowTyresColumn
        {
            get { return _showTyresColumn; }
            set { Set(ref _showTyresColumn, value); }
        }

        public bool ShowNumber
        {
            get { return _showNumber; }
            set { Set(ref _showNumber, value); }
        }

        #region IDisposable Members

        public void Dispose()
        {
            _subscriptions.ForEach(d => d.Dispose());
            _subscriptions.Clear();
        }

        #endregion

        #region IDragSource Members

        public void StartDrag(IDragInfo dragInfo)
        {
            GongSolutions.Wpf.DragDrop.DragDrop.DefaultDragHandler.StartDrag(dragInfo);
        }

        /// <summary>
        /// A kart can be dragged only if no row that is assigned, has a kart and is not a kart
        /// competitor already lists a kart with the same number. A mapped transponder needs a
        /// positive id and must not be allocated. Any other item cannot be dragged.
        /// </summary>
        public bool CanStartDrag(IDragInfo dragInfo)
        {
            var canStart = false;
            var item = dragInfo.SourceItem;

            if (item is KartViewModel kart)
                canStart = !CurrentResults.Any(
                    c => !c.IsUnassigned && !c.KartUnassigned && !c.IsKartCompetitor && c.Karts.Any(k
                             => k.Number == kart.Number));
            else
                if (dragInfo.SourceItem is MappedTransponderViewModel)
                canStart = dragInfo.SourceItem != null && ((MappedTransponderViewModel) dragInfo.SourceItem).TransponderId > 0
                           && !((MappedTransponderViewModel) dragInfo.SourceItem).Allocated;

            return canStart;
        }

        /// <summary>
        /// Left empty because no source-side state changes after a drop; allocation happens in
        /// Drop.
        /// </summary>
        public void Dropped(IDropInfo dropInfo)
        {
        }

        public void DragCancelled()
        {
        }

        /// <summary>
        /// Returning true tells the drag library the exception has been handled once it is logged.
        /// </summary>
        public bool TryCatchOccurredException(Exception exception)
        {
            _logger.Error("Error occurred", exception);
            return true;
        }

        #endregion

        #region IDropTarget Members

        /// <summary>
        /// Only result rows accept drops. Karts are accepted on any row, while transponders need
        /// the same checks as CanStartDrag and a row that is not a kart competitor. Otherwise the
        /// effects and adorner are left as they are.
        /// </summary>
        public void DragOver(IDropInfo dropInfo)
        {
            var competitorResult = dropInfo.TargetItem as CompetitorResultViewModel;
            if (competitorResult == null)
                return;

            if (dropInfo.Data is KartViewModel)
            {
                dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                dropInfo.Effects = DragDropEffects.Move;
            }
            else if (dropInfo.Data is MappedTransponderViewModel mappedTransponder && !mappedTransponder.Allocated && mappedTransponder.TransponderId > 0 && !competitorResult.IsKartCompetitor)
            {
                dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                dropInfo.Effects = DragDropEffects.Move;
            }
        }

        /// <summary>
        /// Drop repeats the DragOver checks, so a transponder that fails them is ignored even if
        /// dropped.
        /// </summary>
        public async void Drop(IDropInfo dropInfo)
        {
            var cr = dropInfo.TargetItem as CompetitorResultViewModel;
            if (cr == null)
                return;
            if (dropInfo.Data is KartViewModel kart)
                await _allocateKart(cr, kart);
            else
                if (dropInfo.Data is MappedTransponderViewModel mappedTransponder && !mappedTransponder.Allocated && mappedTransponder.TransponderId > 0 && !cr.IsKartCompetitor)
                await _allocateTxMappedKart(cr, mappedTransponder);
        }

        #endregion

        #region ITimingView Members

        public string Name => "Live";

        /// <summary>
        /// Returns a copied snapshot, so callers can iterate while CurrentResults changes.
        /// </summary>
        public IReadOnlyCollection<ICompetitorStatusViewModel> Competitors => CurrentResults.ToList().AsReadOnly();

        /// <summary>
        /// Filters read _sessionId and _eventId on each notification, so the values set by the
        /// latest InitializeForSession apply.
        /// </summary>
        protected override void OnActivate()
        {
            _subscriptions.Add(_timingServiceClient.SessionResultChanged.Where(x => x.Result.SessionId == _sessionId)
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(x => OnResultChanged(x.Result)));
            _subscriptions.Add(_timingServiceClient.TyresRegistered.Where(x => x.SessionId == _sessionId)
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(x => OnTyresRegistered(x.RaceCompetitorId, x.TyreType)));
            _subscriptions.Add(_timingServiceClient.CompetitorUpdated.Where(x => x.EventId == _eventId)
                .ObserveOn(_dispatcherScheduler)
                .Subscribe(x => UpdateCompetitor(x.Competitor.EventCompetitorId, x.Competitor.Name, x.Competitor.SubClass)));

            // Called only after the three subscriptions exist, so anything the client publishes in
            // response passes through them.
            _timingServiceClient.Resynchronize();

            base.OnActivate();
        }

        protected override void OnDeactivate(bool close)
        {
            _subscriptions.ForEach(d => d.Dispose());
            _subscriptions.Clear();

            base.OnDeactivate(close);
        }

        /// <summary>
        /// Clears the rows and resets session state but leaves the subscriptions alone, so calling
        /// it while active switches the session they follow.
        /// </summary>
        public void InitializeForSession(SessionInfo sessionInfo, IReadOnlyCollection<SessionCompetitorInfo> sessionCompetitors, Action<
            ICompetitorStatusViewModel, IReadOnlyCollection<KartSummaryInfo>> updateCompetitorKarts
        )
        {
            _sessionId = sessionInfo.SessionId;
            _eventId = sessionInfo.EventId;
            _groups = sessionInfo.Groups;
            _updateCompetitorKarts = updateCompetitorKarts;
            _timestampPrecision = sessionInfo.TimeStampPrecision;
            _useTxMap = sessionInfo.UseTransponderMap;
            CurrentResults.Clear();
            HighlightTesters = ShouldHighlightTesters(_groups);
        }

        void OnTyresRegistered(int raceCompetitorId, TyreTypeInfo tyreType)
        {
            var r = CurrentResults.FirstOrDefault(x => x.RaceCompetitorId == raceCompetitorId);
            if (r != null)
                r.TyreType = tyreType;
        }

        /// <summary>
        /// Matches by race competitor id or, for a persistent assignment, by event competitor id;
        /// only the first matching row is updated.
        /// </summary>
        public void UpdateKartAssignment(int raceCompetitorId, bool persistentAssignment, int eventCompetitorId,
            IReadOnlyCollection<KartSummaryInfo> assignedKartIds)
        {
            var resultViewModel =
                CurrentResults.FirstOrDefault(x => x.RaceCompetitorId == raceCompetitorId || (persistentAssignment && x.EventCompetitorId == eventCompetitorId));
            if (resultViewModel != null)
                _updateCompetitorKarts(resultViewModel, assignedKartIds.ToList().AsReadOnly());
        }

        /// <summary>
        /// Updates every kart with that number across all rows; a transponder id of 0 marks the
        /// kart as unassigned.
        /// </summary>
        public void OnTransponderMapUpdated(string kartNumber, int transponderId)
        {
            foreach (var kart in CurrentResults.Where(c => c != null).SelectMany(c => c.Karts.Where(k => k.Number == kartNumber)))
                kart.TxUnassigned = transponderId == 0;
        }

        void UpdateCompetitor(int eventCompetitorId, string newName, string subClass)
        {
            var r = CurrentResults.FirstOrDefault(x => x.EventCompetitorId == eventCompetitorId);
            if (r != null)
            {
                r.CompetitorName = newName;
                r.SubClass = subClass;
            }
        }

        /// <summary>
        /// Reduces the groups to their distinct race class codes before deciding.
        /// </summary>
        bool ShouldHighlightTesters(IReadOnlyCollection<CompetitorGroupInfo> groups)
        {
            return ShouldHighlightTesters(new HashSet<string>(groups.Select(g => g.RaceClass.Code)));
        }

        /// <summary>
        /// Highlighting applies only when there is more than one class and "T" is one of them:
        /// {"A","T"} gives true, while {"T"} alone gives false.
        /// </summary>
        bool ShouldHighlightTesters(HashSet<string> classCodes)
        {
            return classCodes.Count > 1 && classCodes.Contains("T");
        }

        /// <summary>
        /// Non-tester rows, or any row while highlighting is off, get an empty string. A tester
        /// without a best lap is outside. Otherwise it is inside when the best is positive and the
        /// last lap is under best plus 0.3: with a best of 45.2, a last of 45.4 is inside and 45.6
        /// is outside.
        /// </summary>
        string SetTesterStatus(CompetitorResultViewModel item)
        {
            if (!HighlightTesters || item.ClassCode != "T")
                return string.Empty;
            if (!item.BestLaptime.TimeStamp.HasValue)
                return "OutsideTollerence";
            return item.BestLaptime.TimeStamp.Value.DoubleValue > 0 && item.LastLaptime.TimeStamp.HasValue &&
                   item.LastLaptime.TimeStamp.Value.DoubleValue < item.BestLaptime.TimeStamp.Value.DoubleValue + 0.3
                ? "InTollerence"
                : "OutsideTollerence";
        }

        /// <summary>
        /// Exceptions are logged here rather than escaping into the subscription pipeline.
        /// </summary>
        void OnResultChanged(SessionCurrentResult result)
        {
            try
            {
                ShowGridColumn = result.IsRace;
                // Sectors 1 and 2 share a threshold: with 2 splits both show and sector 3 stays
                // hidden, and with 3 splits all three show.
                ShowSector1Column = result.NumberOfSplits > 1;
                ShowSector2Column = result.NumberOfSplits > 1;
                ShowSector3Column = result.NumberOfSplits > 2;
                ShowPitStops = result.ShowStops;

                if (result.ResultAvailable)
                {
                    var classes = new HashSet<string>();
                    var subClasses = new HashSet<string>();

                    // Trailing rows are removed first so the reuse loop never leaves stale rows
                    // beyond the result count.
                    while (CurrentResults.Count > result.Result.Length)
                        CurrentResults.RemoveAt(CurrentResults.Count - 1);

                    // Computed once per result and passed to every row's mapping.
                    var hasAssignedCompetitors =
                        result.Result.Any(x => x.RaceCompetitorId > 0 && !x.IsKartCompetitor);
                    var i = 0;

                    // Rows are reused by index in position order. With 5 rows and 3 results, two
                    // rows are trimmed and three are overwritten. With 3 rows and 5 results, three
                    // are overwritten and two new rows are appended.
                    foreach (var competitorResult in result.Result.OrderBy(x => x.Position))
                    {
                        var newResult = false;
                        CompetitorResultViewModel gridCompetitor;

                        if (i < CurrentResults.Count)
                            gridCompetitor = CurrentResults[i];
                        else
                        {
                            gridCompetitor = new CompetitorResultViewModel();
                            newResult = true;
                        }

                        MapCompetitorResult(competitorResult, gridCompetitor, hasAssignedCompetitors, result.RaceTime);
                        // Uses the HighlightTesters value from initialisation or the previous
                        // result, because it is recomputed only after this loop.
                        gridCompetitor.TesterStatus = HighlightTesters ? SetTesterStatus(gridCompetitor) : null;
                        classes.Add(competitorResult.CompetitorClass);
                        subClasses.Add(competitorResult.CompetitorSubClass);
                        if (newResult)
                            CurrentResults.Add(gridCompetitor);
                        i++;
                    }

                    // The class column shows only with several classes. The subclass column needs
                    // the kart column hidden, a single class and more than one subclass.
                    ShowClass = classes.Count > 1;
                    ShowSubClass = !ShowKart && classes.Count == 1 && subClasses.Count > 1;
                    HighlightTesters = ShouldHighlightTesters(classes);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error handling result changed", ex);
            }
        }

        /// <summary>
        /// The transponder map is used only when both the global setting and the session enable it.
        /// The kart tuples are then turned into KartSummaryInfo, with Item1 as id, Item2 as number
        /// and Item3 as name, and passed to the session's kart callback.
        /// </summary>
        void MapCompetitorResult(ResultCompetitorInfo cr, CompetitorResultViewModel cvm, bool hasAssignedCompetitors, TimeStamp raceTime)
        {
            cr.MapCompetitorResult(cvm, _timingSettings.ShowTransponderMap && _useTxMap, hasAssignedCompetitors, _timestampPrecision, raceTime);
            _updateCompetitorKarts(cvm,
                cr.Karts.Select(x => new KartSummaryInfo {KartId = x.Item1, Number = x.Item2, Name = x.Item3}).ToList()
                    .AsReadOnly());
        }

        #endregion
    }
}
