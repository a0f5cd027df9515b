/*
 * Allocates karts and mapped transponders to competitors, handles drag-and-drop between the kart
 * lists and the result grid, issues results and offers the follow-on grid generation. Most actions
 * either open a flyout with the event id, session id and context, or call the timing service
 * through WithErrorHandling. Allocation state is derived: UpdateKartStates recomputes the
 * Allocated flags on Karts, or on MappedTransponders when Karts is empty, from the competitors in
 * the current view. Which path an action takes depends on UseTransponderMap, which needs both the
 * timing setting and _useTxMap.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using Caliburn.Micro;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Timing;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using GongSolutions.Wpf.DragDrop;
using System.Windows;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.Core.Model;
using ObriNo.Core.Enums;
using System.Windows.Input;
using System.Windows.Controls;
using ObriNo.Core;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public partial class TimingSessionViewModel : ScreenEx, IDropTarget, IDragSource, IDisposable
    {
        private void AssignCompetitor(ICompetitorStatusViewModel vm)
        {
            // With the transponder map in use, this opens the change-transponder flyout for the
            // competitor's transponder instead of assigning it.
            if (UseTransponderMap)
            {
                ChangeTransponder(vm.TransponderNumber);
            }
            else
            {
                var kart = vm.Karts.FirstOrDefault();
                var kartNumber = kart?.Name;
                // A competitor with no kart gets id 0, which sends the overload below to the
                // transponder flyout.
                var kartId = kart?.KartId ?? 0;

                _logger.Debug("Assigning competitor " + vm.ClassCode + " " + vm.CompetitorNumber + " " + vm.CompetitorName);
                // The lookup maps an event competitor id to (Seen, NumberOfLaps, RaceCompetitorId)
                // for the first seen live-result competitor, or to null when there is none.
                AssignCompetitor(kartNumber, kartId, vm.TransponderNumber,
                    ecid => 
                        SessionLiveResult.Competitors.Where(x => x.EventCompetitorId == ecid && x.Seen).Select(x => Tuple.Create(x.Seen, x.NumberOfLaps, x.RaceCompetitorId))
                            .FirstOrDefault()
                );
            }
        }
        public async Task AssignKart(KartViewModel dc)
        {
            // Karts are allocated only while the session is NotStarted or InProgress; in any other state a
            // click does nothing.
            if (dc == null || (SessionInfo.Status != SessionState.NotStarted && SessionInfo.Status != SessionState.InProgress))
            {
                return;
            }
            // Picks the kartless competitor with the lowest GridPosition; OrderBy is stable, so
            // ties go to the one first in view order. A null CurrentView makes the whole chain
            // null, and nothing is assigned.
            var competitorKart = CurrentView?.Competitors
                .Where(x => x.Karts.Count == 0)
                .OrderBy(x => x.GridPosition)
                .FirstOrDefault();
            if (competitorKart != null)
            {
                await AllocateKart(competitorKart, dc);
            }
        }
        public async Task AssignTxMapKart(MappedTransponderViewModel dc)
        {
            // Follows the same state and grid-order rules as AssignKart, but for a mapped
            // transponder.
            if (dc == null || (SessionInfo.Status != SessionState.NotStarted && SessionInfo.Status != SessionState.InProgress))
            {
                return;
            }
            var competitorKart = CurrentView?.Competitors
                .Where(x => x.Karts.Count == 0)
                .OrderBy(x => x.GridPosition)
                .FirstOrDefault();
            if (competitorKart != null)
            {
                await AllocateTxMappedKart(competitorKart, dc);
            }
        }
        public async Task AllocateKarts()
        {

            await _allocateKartsFlyout.Show(_eventId, SessionId, UseTransponderMap, Karts, MappedTransponders);
        }
        private void AssignCompetitor(string kartNumber, int kartId, int transponder, Func<int, Tuple<bool, short?, int>> competitorLapsLookup)
        {
            // A positive kart id opens the kart flyout; zero or a negative id falls back to the
            // transponder flyout.
            if (kartId > 0)
            {
                _assignKartFlyoutViewModel.Show(_eventId, SessionId, kartId, kartNumber);
            }
            else
            {
                AssignCompetitor(transponder, competitorLapsLookup);
            }
        }
        private void AssignCompetitor(int transponder, Func<int, Tuple<bool, short?, int>> competitorLapsLookup)
        {
            _assignTransponderFlyoutViewModel.Show(_eventId, SessionId, GetSessionGroups(), competitorLapsLookup, transponder, _useTxMap);
        }
        private void AssignPhotocell(long auxInputId, RawTimeStamp timestamp, TimeStamp? raceTime, Func<int, Tuple<int, LapStatus, TimeStamp?, TimeStamp>[]> competitorLapsLookup)
        {
            _assignPhotocellPassingViewModel.Show(_eventId, SessionId, GetSessionGroups(), competitorLapsLookup, auxInputId, timestamp, raceTime, SessionInfo.TimeStampPrecision);
        }

        public void AssignLap(long lapPassingId, TimeStamp timestamp, TimeStamp? raceTime, LapSource source, Func<int, Tuple<int ,LapStatus, TimeStamp?, TimeStamp>[]> competitorLapsLookup)
        {
            _assignLapFlyoutViewModel.Show(_eventId, SessionId, GetSessionGroups(), competitorLapsLookup, lapPassingId, timestamp, source, raceTime, SessionInfo.TimeStampPrecision);
        }
        public void ResultCompetitorSelected(CompetitorResultViewModel vm)
        {
            if (PenaltiesPanel.IsVisible)
            {
                if ((PenaltiesPanel.SelectedSessionCompetitor == null) || (PenaltiesPanel.SelectedSessionCompetitor.Id != vm.RaceCompetitorId))
                {
                    PenaltiesPanel.SelectCompetitor(vm.RaceCompetitorId);
                }
            }
        }

        /// <summary>
        /// A second click on the same competitor within 300 ms counts as a double click. For
        /// example, clicks at 0 and 250 ms open the editor, while 0 and 400 ms do not. The stored
        /// click is updated on every click, so a third click at 450 ms opens it again.
        /// </summary>
        public async Task HandleCompetitorClick(CompetitorResultViewModel vm, MouseButtonEventArgs args)
        {
            ResultCompetitorSelected(vm);
            var now = DateTime.Now;
            if (_lastMouseClick.raceCompetitorId == vm.RaceCompetitorId && _lastMouseClick.time >= now.AddMilliseconds(-300))
            {
                await EditResultCompetitor(vm);
            }
            _lastMouseClick = (vm.RaceCompetitorId, now);
        }
        private async Task EditResultCompetitor(CompetitorResultViewModel vm)
        {
            // Unassigned, kart-only and negative-id competitors go to the assignment flyouts;
            // every other competitor goes to the result editor.
            if (vm.IsUnassigned || vm.KartUnassigned || vm.IsKartCompetitor || vm.RaceCompetitorId < 0 || vm.EventCompetitorId < 0)
            {
                if (vm.Karts.Any())
                {
                    var kart = vm.Karts.First();
                    // A kart with a positive id opens the kart flyout. Otherwise the
                    // transponder-mapped flyout opens only when the map is in use, and if it is
                    // not, nothing opens.
                    if (kart.KartId > 0)
                    {
                        await _assignKartFlyoutViewModel.Show(_eventId, SessionId, kart.KartId, kart.Number);
                    }
                    else if (_timingSettings.ShowTransponderMap && _useTxMap)
                    {
                        await _assignTxMappedKartViewModel.Show(_eventId, SessionId, kart.Number, vm.TransponderNumber, vm.CompetitorName);
                    }
                }
                else
                {
                    // The lookup reads SessionResult here, whereas AssignCompetitor reads
                    // SessionLiveResult.
                    await _assignTransponderFlyoutViewModel.Show(_eventId, SessionId, GetSessionGroups(),
                        ecid =>
                            SessionResult.Competitors.Where(x => x.EventCompetitorId == ecid && x.Seen).Select(x => Tuple.Create(x.Seen, x.NumberOfLaps, x.RaceCompetitorId))
                                .FirstOrDefault(),
                        vm.TransponderNumber,
                        _useTxMap
                    );
                }
            }
            else
            {
                // A competitor with no entry in _confirmedResult is silently ignored.
                if (_confirmedResult.TryGetValue(vm.RaceCompetitorId, out var cr))
                {
                    await _editResultCompetitorFlyoutViewModel.Show(_eventId, SessionId, cr, SessionInfo.HasChampPenalties, SessionInfo.TimeStampPrecision, SessionInfo.IsOwnerDriver, SessionInfo.CompetitorType, Karts.Any(), SessionInfo.UseTransponderMap, SessionInfo.IsRace);
                }
            }
        }
        private int[] GetSessionGroups()
        {
            return SessionInfo.Groups.Select(g => g.Id).ToArray();
        }

        public void CopySession()
        {
            _copySessionFlyoutViewModel.Show(_eventId, SessionId);
        }
        public void EditSession()
        {
            _editSessionFlyoutViewModel.Show(_eventId, SessionId);
        }
        public bool ShowUpdateTxMap => UseTransponderMap;
        public void UpdateTxMap()
        {
            _editTransponderMapFlyoutViewModel.Show();
        }
        public bool ShowChangeTransponder => UseTransponderMap && _isCurrentlyLoadedSession;
        private bool UseTransponderMap => _timingSettings.ShowTransponderMap && _useTxMap;
        /// <summary>
        /// The map is keyed by kart Number; ToDictionary throws if two mapped transponders share a
        /// number.
        /// </summary>
        public void ChangeTransponder(int? transponderId)
        {
            _changeTxFlyoutViewModel.Show(SessionId,
                MappedTransponders.ToDictionary(x => x.Number, x => x.TransponderId),
                transponderId
            );
        }

        /// <summary>
        /// Reads "Regenerate" once the grid has any competitors.
        /// </summary>
        public string GenerateGridText => SessionGrid.Competitors.Any() ? "Regenerate grid" : "Generate grid";
        /// <summary>
        /// A grid can be regenerated only while the session is NotStarted and has a grid type.
        /// </summary>
        public bool ShowRegenerateGrid => SessionInfo?.GridType != null && SessionInfo.Status == SessionState.NotStarted;

        public async Task ConfirmResult()
        {
            try
            {
                PenaltiesPanel.Hide();
                // Captured before the call: true when the result was already issued, so the
                // service treats this as a re-issue.
                var amended = ResultsConfirmed;
                var response = await this.WithErrorHandling(() => _timingServiceClient.RecalculateResult(SessionId, amended));
                // Printing and the dependant-grid check run only when recalculation succeeds.
                if (response.Success)
                {
                    await PrintResult();
                    await CheckForDependantGrids();
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error confirming results", e);
            }
        }
        private async Task CheckForDependantGrids()
        {
            // Cleared up front, so stale buttons disappear even when the status is not
            // ResultIssued or the request fails.
            SessionActions.Clear();
            if (Status != SessionStatus.ResultIssued)
            {
                return;
            }
            try
            {
                var response = await this.WithErrorHandling(() => _timingServiceClient.GetSessionsRequiringGrids(_eventId, SessionId, null));
                if (response.Success)
                {
                    // Cleared again because other calls may have added buttons during the await.
                    SessionActions.Clear();
                    // Buttons for adding promoted drivers come first and are always highlighted;
                    // grid-generation buttons follow and are highlighted only when IsDirty.
                    SessionActions.AddRange(response.GridsToPromoteDriversTo
                            .Select(s => new ActionButtonViewModel(async () => await AddRepechargeDriversToSession(s.SessionId))
                        {
                            Text = $"Add promoted drivers to {s.FullName}",
                            Highlight = true
                        })
                    );

                    SessionActions.AddRange(response.GridsToGenerate
                            .Select(s => new ActionButtonViewModel(async () => await GenerateGrid(s.DependantSessions))
                            {
                                Text = $"Generate grids for {s.Name}",
                                Highlight = s.IsDirty
                            })
                    );
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error checking dependant grids", e);
            }
        }


        public async Task RegenerateGrid()
        {
            try
            {
                // RegenerateGrid, GenerateGrid and AddRepechargeDriversToSession all open the same
                // grid flyout with PrintGrids as the callback; they differ only in which session
                // ids they pass.
                await _gridFlyout.Show(_eventId, new[] {SessionId }, PrintGrids);
            }
            catch (Exception e)
            {
                _logger.Error("Error regenerating grids", e);
            }

        }
        private async Task GenerateGrid(SessionInfo[] sessionIds)
        {
            try
            {
                await _gridFlyout.Show(_eventId, sessionIds.Select(s => s.SessionId).ToArray(), PrintGrids);
            }
            catch (Exception e)
            {
                _logger.Error("Error generating grid", e);
            }
        }
        private async Task AddRepechargeDriversToSession(int sessionId)
        {
            try
            {
                await _gridFlyout.Show(_eventId, new[] { sessionId }, PrintGrids);
            }
            catch (Exception e)
            {
                _logger.Error("Error adding repechage drivers to session", e);
            }
        }

        /// <summary>
        /// A running session can be issued only when it is not the currently loaded session.
        /// </summary>
        public bool ShowConfirmResult => Status == SessionStatus.Finished || Status == SessionStatus.ResultIssued || Status == SessionStatus.RedFlag || (Status == SessionStatus.Running && !IsCurrentlyLoadedSession);
        public string ConfirmResultText => ResultsConfirmed ? "Re-issue result" : "Issue result";
        private bool ResultsConfirmed => Status == SessionStatus.ResultIssued;
        public void DragOver(IDropInfo dropInfo)
        {
            var targetItem = dropInfo.TargetItem as CompetitorResultViewModel;
            // A competitor dragged over empty space gets no drop effect.
            if (targetItem == null && dropInfo.Data is CompetitorResultViewModel)
            {
                return;
            }
            // A kart is highlighted as droppable even where there is no target competitor.
            if (dropInfo.Data is KartViewModel)
            {
                dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                dropInfo.Effects = DragDropEffects.Move;
            }
            else if (dropInfo.Data is CompetitorResultViewModel targetCompetitor)
            {
                if (targetCompetitor != targetItem)
                {
                    dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                    dropInfo.Effects = DragDropEffects.Move;
                }
            }
            else if (dropInfo.Data is MappedTransponderViewModel txMap)
            {
                // Only an unallocated transponder with a positive id may drop on a competitor that
                // is not a kart competitor.
                if (!txMap.Allocated && txMap.TransponderId > 0 && targetItem != null && !targetItem.IsKartCompetitor)
                {
                    dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
                    dropInfo.Effects = DragDropEffects.Move;
                }
            }
        }
        /// <summary>
        /// IDropTarget.Drop returns void, so the awaits run as async void. The transponder
        /// conditions from DragOver are checked again here.
        /// </summary>
        public async void Drop(IDropInfo dropInfo)
        {
            var targetItem = dropInfo.TargetItem as CompetitorResultViewModel;
            if (targetItem == null && dropInfo.Data is CompetitorResultViewModel)
            {
                return;
            }
            if (dropInfo.Data is KartViewModel kart)
            {
                if (targetItem != null)
                {
                    await AllocateKart(targetItem, kart);
                }
            }
            else if (dropInfo.Data is MappedTransponderViewModel txMap)
            {
                if (targetItem != null && !txMap.Allocated && txMap.TransponderId > 0 && !targetItem.IsKartCompetitor)
                {
                    await AllocateTxMappedKart(targetItem, txMap);
                }
            }
        }
        private async Task AllocateKart(ICompetitorStatusViewModel competitor, KartViewModel kart)
        {
            // Local karts are updated before the service call, so the grid shows the kart at once.
            // Kart states and tasks are then recomputed whatever the call returns.
            UpdateCompetitorKarts(competitor, new[] { new KartSummaryInfo { KartId = kart.KartId, Number = kart.Number, Name = kart.Name } });
            await this.WithErrorHandling(() => _timingServiceClient.AssignKart(SessionId, competitor.RaceCompetitorId, kart.KartId, false));
            UpdateKartStates();
            RefreshTasks();
        }

        private async Task AllocateTxMappedKart(ICompetitorStatusViewModel competitor, MappedTransponderViewModel mtvm)
        {
            // Only the service is called here; no local kart state is changed.
            await this.WithErrorHandling(() => _timingServiceClient.AssignKartFromTxMap(SessionId, competitor.RaceCompetitorId, mtvm.Number));
        }
        private void UpdateKartStates()
        {
            // Non-empty Karts selects kart-id tracking; otherwise allocation is tracked through
            // the transponder map by kart number.
            if (Karts.Any())
            {
                // A kart counts as used when its id appears on a competitor that is assigned, has
                // a kart assigned and is not a kart competitor. For example, if one such
                // competitor holds kart id 5, that kart becomes Allocated and every other kart is
                // cleared.
                var usedKarts = CurrentView?.Competitors.Where(x => !x.IsUnassigned && !x.IsKartCompetitor && !x.KartUnassigned).SelectMany(c => c.Karts.Select(k => k.KartId)).ToList() ?? new List<int>();
                var changed = false;
                foreach (var kart in Karts)
                {
                    var alloc = usedKarts.Contains(kart.KartId);
                    // EditItem runs only for karts whose flag changes, and one CommitEdit covers
                    // them all; with no changes, the view is left alone.
                    if (alloc != kart.Allocated)
                    {
                        KartsView.EditItem(kart);
                        kart.Allocated = alloc;
                        changed = true;
                    }
                }
                if (changed)
                {
                    KartsView.CommitEdit();
                }
            }
            else
            {
                //Only update transponder map items if the comp is a single person comp 
                //(we don't want to display users as karts where it's a kart event and the competitor doesn't actually have a kart
                var hasCompetitorNames = CurrentView?.Competitors.Any(c => !c.IsKartCompetitor) ?? false;
                // Kart competitors count only when no competitor is a non-kart one.
                var usedKarts = CurrentView?.Competitors.Where(x => !x.IsUnassigned && !x.KartUnassigned && (!x.IsKartCompetitor || !hasCompetitorNames)).Select(c => c.KartNumber).ToList() ?? new List<string>();
                var changed = false;
                foreach (var mtx in MappedTransponders)
                {
                    // A transponder with an id of zero or less never counts as allocated.
                    var alloc = usedKarts.Contains(mtx.Number) && mtx.TransponderId > 0;
                    if (alloc != mtx.Allocated)
                    {
                        MappedTranspondersView.EditItem(mtx);
                        mtx.Allocated = alloc;
                        changed = true;
                    }
                }
                if (changed)
                {
                    MappedTranspondersView.CommitEdit();
                }

            }
        }
        public void StartDrag(IDragInfo dragInfo)
        {
            GongSolutions.Wpf.DragDrop.DragDrop.DefaultDragHandler.StartDrag(dragInfo);
        }
        public bool CanStartDrag(IDragInfo dragInfo)
        {
            var retVal = false;
            var source = dragInfo.SourceItem;
            var kart = source as KartViewModel;
            if (kart != null)
            {
                // A kart can be dragged only when no assigned non-kart competitor already holds a
                // kart with the same Number; a null CurrentView blocks the drag.
                retVal = CurrentView != null && !CurrentView.Competitors.Any(c => !c.IsUnassigned && !c.KartUnassigned && !c.IsKartCompetitor && c.Karts.Any(k => k.Number == kart.Number));
            }
            else if (dragInfo.SourceItem is CompetitorResultViewModel)
            {
                retVal = true;
            }
            else if (dragInfo.SourceItem is MappedTransponderViewModel)
            {
                // A mapped transponder can be dragged only when its id is positive and it is not
                // allocated.
                retVal = (MappedTransponderViewModel)dragInfo.SourceItem != null && ((MappedTransponderViewModel)dragInfo.SourceItem).TransponderId > 0 && !((MappedTransponderViewModel)dragInfo.SourceItem).Allocated;
            }
            return retVal;
        }
    }
}
