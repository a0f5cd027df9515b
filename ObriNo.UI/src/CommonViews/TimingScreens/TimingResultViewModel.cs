/*
 * Backs the session result table: it keeps one row view model per competitor, decides which
 * optional columns are visible, and handles karts and transponders dropped onto rows.
 * InitializeForSession stores the session, class list and kart-update callback, sets the
 * session-level column flags, then calls Init. Init rebuilds the rows in position order, reusing
 * existing row objects where it can, and sets the data-driven column flags. Init relies on fields
 * that only InitializeForSession assigns, so it must not run first. The drag-and-drop handlers
 * hand accepted drops to allocation callbacks passed into the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Timing;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;
using GongSolutions.Wpf.DragDrop;

namespace ObriNo.UI.CommonViews.TimingScreens;

public class TimingResultViewModel : ScreenEx, ITimingView, IDropTarget
{
   /// <summary>
   /// Called by Drop when a kart is dropped on a result row; the allocation itself happens in the
   /// supplied delegate.
   /// </summary>
   private readonly Func<ICompetitorStatusViewModel, KartViewModel, Task> _allocateKart;
   private readonly Func<ICompetitorStatusViewModel, MappedTransponderViewModel, Task> _allocateTxMappedKart;
   private readonly ILogger _logger;
   /// <summary>
   /// Id of the session the rows were last built for; the next InitializeForSession compares
   /// against it to decide whether existing rows may be reused.
   /// </summary>
   private int _sessionId = 0;

   private SessionInfo? _sessionInfo;
   /// <summary>
   /// Assigned on every InitializeForSession; Init calls it with the null-forgiving operator, so it
   /// must be set before Init runs.
   /// </summary>
   private Action<ICompetitorStatusViewModel, IReadOnlyCollection<KartSummaryInfo>>? _updateCompetitorKarts;
   private SessionClassInfo[]? _classesInSession;

   private bool _showSector1Column;
   private bool _showSector2Column;
   private bool _showSector3Column;
   private bool _showChampPoints;
   private bool _showSubClass;
   private bool _showNumber;
   private bool _showKart;
   private bool _showTyresColumn;
   private bool _showClass;
   private bool _showMemberColumn;
   private bool _showStopsColumn;
   private bool _showGroupCode;
   private bool _showFinisherCalcColumn;
   private bool _show2ndBestLapColumn;
   private bool _show3rdBestLapColumn;

   public TimingResultViewModel(
      Func<ICompetitorStatusViewModel, KartViewModel, Task> allocateKart,
      Func<ICompetitorStatusViewModel, MappedTransponderViewModel, Task> allocateTxMappedKart,
      ILogger logger)
   {
      (_allocateKart, _allocateTxMappedKart, _logger) =
      (allocateKart, allocateTxMappedKart, logger);
      SessionResult = new BindableCollection<CompetitorResultViewModel>();
   }

   //interface impl:
   public string Name => "Result";

   /// <summary>
   /// ToList copies the current rows, so a caller enumerating the result is unaffected by later
   /// adds or removals in SessionResult.
   /// </summary>
   public IReadOnlyCollection<ICompetitorStatusViewModel> Competitors =>
      SessionResult.ToList().AsReadOnly();

   public IObservableCollection<CompetitorResultViewModel> SessionResult { get; }

   /// <summary>
   /// Returns the confirmed results flagged as unconfirmed record laps, for the caller to act on.
   /// </summary>
   public IReadOnlyCollection<ConfirmedResultInfo> InitializeForSession(
      SessionInfo sessionInfo,
      IReadOnlyCollection<ConfirmedResultInfo> sessionResult,
      SessionClassInfo[] classesInSession,
      Action<ICompetitorStatusViewModel, IReadOnlyCollection<KartSummaryInfo>> updateCompetitorKarts)
   {
      _logger.Info($"Initializing view '{nameof(TimingResultViewModel)}' for session {sessionInfo.SessionId}. Previous session: {_sessionId}");
      // For a different session, all old rows are dropped so every row is built new. For a repeat
      // call on the same session, Init updates the existing row objects in place.
      if (_sessionId != sessionInfo.SessionId)
      {
         _logger.Info("Clearing session resules");
         SessionResult.Clear();
      }
      _sessionId = sessionInfo.SessionId;
      _sessionInfo = sessionInfo;
      _classesInSession = classesInSession;
      _updateCompetitorKarts = updateCompetitorKarts;

      // Champ points are hidden both when ChampRound is null and when it is zero.
      ShowChampPoints = sessionInfo.ChampRound.HasValue && sessionInfo.ChampRound.Value > 0;
      ShowMemberColumn = sessionInfo.ShowMember;

      // Best-lap columns appear only in non-race sessions. The third best lap also needs one of
      // the three result tiebreaks to be the third-best-laptime tiebreak.
      Show2ndBestLapColumn = !sessionInfo.IsRace;
      Show3rdBestLapColumn = !sessionInfo.IsRace && HasThirdBestTimeTiebreak(sessionInfo);

      var notProcessed = Init(sessionResult);

      _logger.Info($"Initialization complete for view '{nameof(TimingResultViewModel)}' for session {_sessionId}");

      return notProcessed;
   }

   private bool HasThirdBestTimeTiebreak(SessionInfo sessionInfo)
   {
      return sessionInfo.ResultTiebreak1Id == RaceManagement.Core.Model.Tiebreaks.Tiebreak.ThirdBestLaptime
         || sessionInfo.ResultTiebreak2Id == RaceManagement.Core.Model.Tiebreaks.Tiebreak.ThirdBestLaptime
         || sessionInfo.ResultTiebreak3Id == RaceManagement.Core.Model.Tiebreaks.Tiebreak.ThirdBestLaptime;
   }

   private IReadOnlyCollection<ConfirmedResultInfo> Init(IReadOnlyCollection<ConfirmedResultInfo> sessionResult)
   {
      // FirstOrDefault yields 0 for an empty result. For example, splits {2, 3, 1} give 3 and show
      // all three sectors. A maximum of 2 shows sectors 1 and 2 only, and 1 or 0 shows none.
      var maxSplits = sessionResult.Select(r => r.NumberOfSplits).OrderByDescending(x => x).FirstOrDefault();
      ShowSector1Column = maxSplits > 1;
      ShowSector2Column = maxSplits > 1;
      ShowSector3Column = maxSplits > 2;
      ShowStopsColumn = sessionResult.Any(r => r.NumberOfStops > 0);
      // Shown only when at least one non-finisher has a positive FinisherCalc.
      ShowFinisherCalcColumn = sessionResult.Any(r => !r.Finisher && r.FinisherCalc > 0);

      var subclasses = new HashSet<string>();
      var groupCodes = new HashSet<string>();

      // Trims surplus rows from the end, so the loop below can update the rest by index. For
      // example, 10 rows and 7 results leave 7 rows.
      while (SessionResult.Count > sessionResult.Count)
      {
         SessionResult.RemoveAt(SessionResult.Count - 1);
      }

      var unconfirmedRecordLaps = new List<ConfirmedResultInfo>();
      // Computed once and passed to every row mapping: it holds if any result has a positive
      // RaceCompetitorId and is not a kart competitor.
      var showRacePoints = sessionResult.Any(x => x.RaceCompetitorId > 0 && !x.IsKartCompetitor);
      var counter = 0;
      // Sorted by Position, so counter addresses the existing row of the same rank. Beyond the
      // existing rows, a new row is created and added only after mapping, so it enters the
      // collection already filled.
      foreach (var competitorResult in sessionResult.OrderBy(x => x.Position))
      {
         bool add = false;
         CompetitorResultViewModel resultSoFar;
         if (counter < SessionResult.Count)
         {
            resultSoFar = SessionResult[counter];
         }
         else
         {
            resultSoFar = new();
            add = true;
         }

         competitorResult.MapCompetitorResult(resultSoFar, showRacePoints, _sessionInfo!.TimeStampPrecision);
         _updateCompetitorKarts!(resultSoFar, competitorResult.Karts);
         // The sets collect distinct sub classes and group codes; their sizes decide column
         // visibility below.
         subclasses.Add(competitorResult.CompetitorSubClass);
         groupCodes.Add(competitorResult.GroupCode);
         if (add)
         {
            SessionResult.Add(resultSoFar);
         }

         if (competitorResult.IsUnconfirmedRecordLap)
         {
            unconfirmedRecordLaps.Add(competitorResult);
         }
         ++counter;
      }

      // Class shows only when the kart column is off and more than one class is in the session.
      // Sub class shows only with exactly one class and more than one distinct sub class.
      ShowClass = !ShowKart && _classesInSession!.Length > 1;
      ShowSubClass = !ShowKart && _classesInSession!.Length == 1 && subclasses.Count > 1;
      ShowGroupCode = groupCodes.Count > 1;
      // AvgLapHeader has no setter and depends on _sessionInfo, so its change is raised by hand
      // after each initialization.
      NotifyOfPropertyChange($"AvgLapHeader");

      return unconfirmedRecordLaps.AsReadOnly();
   }

   public bool ShowKart
   {
      get => _showKart;
      set => Set(ref _showKart, value);
   }

   public bool ShowNumber
   {
      get => _showNumber;
      set => Set(ref _showNumber, value);
   }

   public bool ShowClass
   {
      get => _showClass;
      set => Set(ref _showClass, value);
   }

   public bool ShowSubClass
   {
      get => _showSubClass;
      set => Set(ref _showSubClass, value);
   }

   public bool ShowGroupCode
   {
      get => _showGroupCode;
      set => Set(ref _showGroupCode, value);
   }

   public bool ShowChampPoints
   {
      get => _showChampPoints;
      set => Set(ref _showChampPoints, value);
   }

   public bool ShowSector3Column
   {
      get => _showSector3Column;
      set => Set(ref _showSector3Column, value);
   }

   public bool ShowSector2Column
   {
      get => _showSector2Column;
      set => Set(ref _showSector2Column, value);
   }

   public bool ShowSector1Column
   {
      get => _showSector1Column;
      set => Set(ref _showSector1Column, value);
   }

   public bool ShowTyresColumn
   {
      get => _showTyresColumn;
      set => Set(ref _showTyresColumn, value);
   }
   public bool ShowMemberColumn
   {
      get => _showMemberColumn;
      set => Set(ref _showMemberColumn, value);
   }

   public bool ShowStopsColumn
   {
      get => _showStopsColumn;
      set => Set(ref _showStopsColumn, value);
   }

   public bool ShowFinisherCalcColumn
   {
      get => _showFinisherCalcColumn;
      set => Set(ref _showFinisherCalcColumn, value);
   }

   public bool Show2ndBestLapColumn
   {
      get => _show2ndBestLapColumn;
      set => Set(ref _show2ndBestLapColumn, value);
   }

   public bool Show3rdBestLapColumn
   {
      get => _show3rdBestLapColumn;
      set => Set(ref _show3rdBestLapColumn, value);
   }

   /// <summary>
   /// For example, a count of 5 gives "5L Avg". A null count or no session gives "Avg".
   /// </summary>
   public string AvgLapHeader =>
      _sessionInfo?.NumberOfLapsToCountForAverageLapTime is not null
         ? $"{_sessionInfo.NumberOfLapsToCountForAverageLapTime.Value}L Avg"
         : "Avg";

   /// <summary>
   /// A kart is highlighted as droppable only on a non-kart competitor row that has no karts or an
   /// unassigned kart. A mapped transponder is highlighted only when it is unallocated, has a
   /// positive transponder id, and the row is not a kart competitor.
   /// </summary>
   public void DragOver(IDropInfo dropInfo)
   {
      if (dropInfo.TargetItem is CompetitorResultViewModel target)
      {
         if (dropInfo.Data is KartViewModel &&
             !target.IsKartCompetitor &&
             (target.Karts.Count == 0 || target.KartUnassigned))
         {
            dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
            dropInfo.Effects = System.Windows.DragDropEffects.Move;
         }
         else if (dropInfo.Data is MappedTransponderViewModel txMappedKart &&
                  !txMappedKart.Allocated &&
                  txMappedKart.TransponderId > 0 &&
                  !target.IsKartCompetitor)
         {
            dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
            dropInfo.Effects = System.Windows.DragDropEffects.Move;
         }
      }
   }

   /// <summary>
   /// A kart drop goes straight to the kart callback. A transponder drop re-checks the same
   /// conditions DragOver used before calling its callback.
   /// </summary>
   public async void Drop(IDropInfo dropInfo)
   {
      if (dropInfo.TargetItem is CompetitorResultViewModel dropTarget)
      {
         if (dropInfo.Data is KartViewModel kartViewModel)
         {
            await _allocateKart(dropTarget, kartViewModel);
         }
         else if (dropInfo.Data is MappedTransponderViewModel txMappedKart &&
                  !txMappedKart.Allocated &&
                  txMappedKart.TransponderId > 0 &&
                  !dropTarget.IsKartCompetitor)
         {
            await _allocateTxMappedKart(dropTarget, txMappedKart);
         }
      }
   }
}
