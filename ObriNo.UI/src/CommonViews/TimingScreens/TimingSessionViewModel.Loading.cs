/*
 * Loads and refreshes the data behind the timing session screen, then picks which view to show.
 * LoadSessionInfo fetches a session and passes it to SetSessionInfo. SetSessionInfo reloads event
 * settings when the event differs, rebuilds the kart list, loads competitors, and loads results or
 * resynchronises depending on status, before calling UpdateViewState. Server notifications for
 * kart and grid changes patch Karts in place or reload competitors and results. The fields
 * _allKarts, _eventSettings and MappedTransponders carry state between steps: FilterKarts builds
 * Karts from _allKarts set by LoadKarts, and uses _eventSettings to choose columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;

using ObriNoService.Client;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Timing;
using Caliburn.Micro;

using GongSolutions.Wpf.DragDrop;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public partial class TimingSessionViewModel : ScreenEx, IDropTarget, IDragSource, IDisposable
    {
        /// <summary>
        /// Lists each top-level class that is selected itself or has any selected child, wrapped in
        /// parentheses. For example, Senior with Heavy and Light selected plus Junior selected
        /// gives "(Senior [Heavy,Light],Junior)".
        /// </summary>
        public string FilterText
        {
            get
            {
                var selected = FilterContextItems
                    .Where(x => x.Selected || (x.Children != null && x.Children.Any(c => c.Selected))).ToList();
                return selected.Count != 0
                    ? $"({string.Join(",", selected.Select(FormatClassFilterText))})"
                    : "No filter applied";
            }
        }

        private string FormatClassFilterText(MenuItemViewModel<RaceClassInfo> classFilter)
        {
            // A parent with no selected children shows just its text, even when the parent itself
            // is selected.
            if (classFilter.Children != null && classFilter.Children.Any(c => c.Selected))
            {
                return $"{classFilter.Text} [{string.Join(",", classFilter.Children.Where(c => c.Selected).Select(c => c.Text))}]";
            }
            return classFilter.Text;
        }
        
        public bool ShowFilter
        {
            get => _showFilter;
            set => Set(ref _showFilter, value);
        }
        
        public IObservableCollection<MenuItemViewModel<RaceClassInfo>> FilterContextItems { get; }
        
        /// <summary>
        /// Reports problems through the tuple instead of throwing. On success it returns the
        /// settings with a null error; otherwise it returns default settings with a message, and
        /// timeouts get a network hint.
        /// </summary>
        private async Task<(EventSettingsInfo Settings, string Error)> LoadEventSettings(int eventId)
        {
            try
            {
                var response = await WithErrorHandling(() => _timingServiceClient.GetEventSettings(eventId));
                if (response.Success)
                {
                    // Both the grid and the live result show the team driver column only for team
                    // events.
                    SessionGrid.ShowTeamDriverColumn = response.EventSettings.CompetitorType == EventCompetitorType.Team;
                    SessionLiveResult.ShowTeamDriverColumn = response.EventSettings.CompetitorType == EventCompetitorType.Team;
                    return (response.EventSettings, default);
                }

                return (default, response.Error);
            }
            catch (TimeoutException ex)
            {
                _logger.Error("Error loading settings", ex);
                return (default, "Timed out loading event settings.  Please check the network connection to the timing computer");
            }
            catch (Exception ex)
            {
                _logger.Error("Error loading settings", ex);
                return (default, $"Error loading settings: {ex.Message}");
            }
        }
        

        /// <summary>
        /// Clears MappedTransponders before anything else, so a failed or skipped map load leaves
        /// it empty.
        /// </summary>
        private async Task LoadKarts(bool useTxMap)
        {
            MappedTransponders.Clear();
            var karts = await WithErrorHandling(() => _timingServiceClient.GetKarts(false, false));
            // When the server returns no karts or fails, _allKarts keeps its previous value. Only
            // then, and only if useTxMap is set, is the transponder map loaded.
            if (karts.Success && karts.Karts.Any())
            {
                _allKarts = karts.Success ? karts.Karts : Array.Empty<KartInfo>();
            }
            else if(useTxMap)
            {
                var response = await WithErrorHandling(() => _timingServiceClient.GetTransponderMap());
                if (response.Success)
                {
                    // Keeps one entry per kart number and prefers the first with a positive
                    // transponder id. For number 7 with ids 0 and 1234 this gives 7→1234, while
                    // only id 0 gives 7→0. Each entry becomes an unallocated view model.
                    var map = response.Map.ToLookup(x => x.KartNumber)
                        .Select(x => new {Number = x.Key, Map = x.FirstOrDefault(m => m.TransponderId > 0) ?? x.FirstOrDefault()})
                        .Where(x => x.Map != null)
                        .Select(x => new
                    {
                        x.Number,
                        Map = new MappedTransponderViewModel()
                        {
                            Number = x.Number, TransponderId = x.Map.TransponderId, Allocated = false
                        }
                    }).ToDictionary(x => x.Number, x => x.Map);
                    MappedTransponders.AddRange(map.Values);
                }
            }
        }

        /// <summary>
        /// when a kart is updated on the server, keeps the grid view in sync
        /// </summary>
        /// <param name="kartId"></param>
        /// <param name="kart"></param>
        private void OnKartChanged(int kartId, KartInfo kart)
        {
            // Unknown karts are added only if available, known karts that become unavailable are
            // removed, and any other change remaps display fields onto the existing view model.
            var existing = Karts.FirstOrDefault(k => k.KartId == kartId);
            if (existing == null )
            {
                if (kart.IsAvailable)
                {
                    Karts.Add(MapKart(kart, new KartViewModel()
                    {
                        KartId = kart.KartId,
                        RaceClassId = kart.RaceClassId
                    }));    
                }
            }
            else if (!kart.IsAvailable)
            {
                Karts.Remove(existing);
            }
            else
            {
                // update kart info with new name
                MapKart(kart, existing);
            }
            // Refreshes so bound views redraw even when only fields of an existing item changed.
            Karts.Refresh();
        }

        /// <summary>
        /// Caches current view models by KartId so the rebuild below reuses those instances instead
        /// of creating new ones.
        /// </summary>
        private void FilterKarts()
        {
            var existing = Karts.ToDictionary(k => k.KartId, k => k);
            Karts.Clear();
            var groups = SessionInfo == null 
                ? new HashSet<int>() 
                : new HashSet<int>(SessionInfo.Groups.GroupBy(g => g.RaceClass.RaceClassId).Select(g => g.Key));
            // If any kart matches a class in the session's groups, all karts are added, not only
            // the matching ones. For classes {3,5}, karts in classes 3 and 8 are both listed;
            // karts only in class 8 leave Karts empty. No session or no groups lists every kart.
            if (SessionInfo == null || SessionInfo.Groups.Length == 0 || 
                _allKarts.Any( k => 
                    groups.Contains(k.RaceClassId)))
            {
                Karts.AddRange(_allKarts.Select(k =>
                {
                    if (!existing.TryGetValue(k.KartId, out var vm))
                    {
                        vm = MapKart(k, new KartViewModel
                        {
                            KartId = k.KartId,
                            RaceClassId = k.RaceClassId
                        });
                    }
                    return vm;
                }));
            }

            ShowHistoryPanel = SessionInfo?.UserKarts ?? false;
            // The kart column shows for user-kart sessions, or when a transponder map was loaded,
            // the session uses it and the event displays transponder numbers. ShowNumber is the
            // opposite, so exactly one of the two is shown.
            ShowKart = (SessionInfo?.UserKarts ?? false) || (MappedTransponders.Any() &&
                       (SessionInfo?.UseTransponderMap ?? false) &&
                           _eventSettings?.DriverNumberDisplayMode ==
                       NumberDisplayMode.TransponderNumber);
            ShowNumber = !ShowKart;
        }

        /// <summary>
        /// Returns the same vm it was given, so it can fill a new instance inline or update an
        /// existing one.
        /// </summary>
        private static KartViewModel MapKart(KartInfo kart, KartViewModel vm)
        {
            vm.Number = kart.Number;
            vm.Name = kart.Name;
            vm.KartTypeId = kart.RaceClassId;
            vm.KartTypeName = kart.RaceClassName;
            vm.NumberBgColour = kart.NumberBgColour;
            vm.NumberFgColour = kart.NumberFgColour;
            return vm;
        }

        private async Task LoadSessionInfo(int sessionId, bool sessionChanged)
        {
            _logger.Info($"LoadSessionInfo sessionChanged:{sessionChanged}, sid: {sessionId}");
            var response = await WithErrorHandling(() => _timingServiceClient.GetSession(sessionId));
            // Drops the response if SessionId changed while awaiting, so a stale session is not
            // applied. A failure still shows an ErrorViewModel whatever the current session.
            if (response.Success && (sessionId == SessionId))
            {
                ShowGridColumn = response.Session.IsRace;
                ShowTyresColumn = response.Session.ShowTyres;
                _useTxMap = response.Session.UseTransponderMap;
                await SetSessionInfo(sessionId, response.Session, sessionChanged, false, true).ConfigureAwait(false);
            }
            else if (!response.Success)
            {
                CurrentView = new ErrorViewModel(response.Error);
            }
        }

        private async Task SetSessionInfo(int sessionId, SessionInfo sessionInfo, bool sessionChanged, bool forceReload, bool reloadResult)
        {
            _logger.Info($"SetSessionInfo sessionChanged:{sessionChanged}, sid: {sessionInfo?.SessionId}");
            // Captured before UpdateSessionInfo so a status change can be detected below.
            var oldStatus = SessionInfo?.Status;

            if ((sessionInfo != null) && (sessionInfo.SessionId == SessionId))
            {
                await UpdateSessionInfo(sessionInfo);
            }

            if (sessionInfo != null)
            {
                // Reloads only when no settings are cached or the event differs. The error is
                // discarded, so a failure leaves _eventSettings null and the next call tries
                // again.
                if(  _eventSettings == null || _eventSettings.EventId != sessionInfo.EventId)
                {
                    (_eventSettings, _) = await LoadEventSettings(sessionInfo.EventId);
                }
            }

            // Runs after settings are loaded because ShowKart depends on _eventSettings.
            FilterKarts();

            try
            {
                await LoadSessionCompetitors(sessionChanged);
                // Hides the penalties panel on a session change, missing info, or any status
                // change.
                if (sessionChanged || sessionInfo == null || sessionInfo.Status != oldStatus)
                {
                    ShowApplyPenalties = false;
                }
                
                // Finished or issued sessions load results only when reloadResult is set. For the
                // currently loaded session, other statuses rely on live updates and resynchronise
                // only on a session change. A running or red-flagged session that is not loaded
                // fetches its result. Anything else on a session change gets an empty result so
                // columns are set up.
                if (
                    (Status == SessionStatus.Finished || Status == SessionStatus.ResultIssued))
                {
                    if (reloadResult)
                    {
                        await LoadSessionResult(sessionId, sessionChanged, forceReload);
                    }
                }
                else if (SessionInfo.IsCurrentlyLoadedSession) // if this is not the currently loaded session, we don't want to show realtime updates
                {
                    if (sessionChanged)
                    {
                        await _timingServiceClient.Resynchronize();
                    }
                }
                else if ((Status == SessionStatus.Running || Status == SessionStatus.RedFlag))
                {
                    await LoadSessionResult(sessionId, sessionChanged, false);
                }
                else if (sessionChanged)
                {
                    // we want to page through sessions, so trigger columns being shown
                    SessionResult.InitializeForSession(SessionInfo, Array.Empty<ConfirmedResultInfo>(), 
                        Array.Empty<SessionClassInfo>(), UpdateCompetitorKarts);
                }
                UpdateViewState(sessionChanged);
                // always update these on SetSessionInfo - if loading replay from race the overlay and the update tx map buttons didnt show
                NotifyOfPropertyChange(nameof(ShowUpdateTxMap));
                NotifyOfPropertyChange(nameof(ShowGridOverlay));
            }
            catch (Exception ex)
            {
                CurrentView = new ErrorViewModel(ex.Message);
            }
        }


        private void UpdateViewState(bool sessionChanged)
        {
            _logger.Info($"UpdateViewState sessionChanged:{sessionChanged}, status: {Status}");
            try
            {
                // Holds the lock on Reports for the whole switch, including the Reports.Clear in
                // the default case.
                lock (Reports)
                {
                    switch (Status)
                    {
                        // Pending sessions always show the grid.
                        case SessionStatus.Pending:
                            ShowGridView(true);
                            break;
                        case SessionStatus.Running:
                            // Switches only on a session change or when nothing or the overview is
                            // selected, so a user who chose grid or laps keeps that view.
                            if (sessionChanged ||
                                _selectedView == SelectedView.None ||
                                _selectedView == SelectedView.Overview)
                            {
                                // Both flags must be set for the overview to become the default
                                // view.
                                if (_timingSettings.DetailViewState.HasFlag(DetailViewStateInfo.Enabled) &&
                                    _timingSettings.DetailViewState.HasFlag(DetailViewStateInfo.DefaultTimingView))
                                {
                                    ShowOverviewView(true);
                                }
                                else
                                {
                                    ShowResultView(true);
                                }
                            }
                            break;
                        case SessionStatus.Finished:
                        case SessionStatus.ResultIssued:
                        case SessionStatus.RedFlag:
                            // Switches to results on a session change, or when nothing or results
                            // were selected and the overview is not selected.
                            if (sessionChanged ||
                                ((_selectedView == SelectedView.None || _selectedView == SelectedView.Result) &&
                                 !ShowOverviewViewSelected))
                            {
                                ShowResultView(true);
                            }
                            break;
                        default:
                            Reports.Clear();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Error updating view state (sesCHanged: {sessionChanged} sts: {Status})", ex);
            }
            _logger.Info($"UpdateViewState:end Reports.Count:{Reports.Count}");
        }

        private async Task LoadSessionCompetitors(bool sessionChanged)
        {
            _logger.Info($"LoadSessionCompetitors sid: {SessionId}");
            try
            {
                // A zero SessionId means no session, so nothing is loaded.
                if (SessionId == 0) return;
                var response = await WithErrorHandling(() => _timingServiceClient.GetSessionCompetitors(SessionId));

                if (response.Success)
                {
                    // Copies the competitors into one read-only list shared by the grid, live
                    // result and detail view.
                    var competitors = response.SessionCompetitors.ToList().AsReadOnly();
                    UpdateGridPositions(competitors);
                    // The grid is rebuilt on every call, but the live result and detail view are
                    // only reinitialised for a new session.
                    if (sessionChanged)
                    {
                        SessionLiveResult.InitializeForSession(SessionInfo, competitors, UpdateCompetitorKarts);
                        await TimingDetailView.InitializeForSession(SessionInfo, competitors, UpdateCompetitorKarts);
                    }
                    RefreshTasks();
                }
                else
                {
                    _logger.WarnFormat("GetSessionCompetitors error: " + response.Error);
                }
            }
            catch (TimeoutException tex)
            {
                _logger.Error("Timeout loading session competitors", tex);
                // Adds the network hint only for a remote timing client. Both timeout messages are
                // rethrown as exceptions for callers to show.
                if (_timingServiceClient.IsLocal)
                {
                    throw new Exception("Timeout loading session competitors", tex);
                }
                throw new Exception("Timeout loading session competitors.  Please check the network connection to the timing computer", tex);
            }
            catch (Exception ex)
            {
                _logger.Error("Error loading session competitors", ex);
                throw new Exception("Error loading session competitors", ex);
            }
            
        }

        private async Task OnGridChanged(int sessionId, int[] dependantSessions)
        {
            _logger.Info(
                $"Handling GridChanged for session {sessionId}, dependantSessions: [{string.Join(",", dependantSessions)}]");
            // Reloads competitors for the shown session, and results too once finished,
            // red-flagged or issued. Errors become an ErrorViewModel instead of propagating.
            if (sessionId == SessionId)
            {
                try
                {
                    await LoadSessionCompetitors(false);
                    if (Status == SessionStatus.Finished || Status == SessionStatus.RedFlag || Status == SessionStatus.ResultIssued)
                    {
                        await LoadSessionResult(sessionId, false, false);
                    }
                }
                catch (Exception ex)
                {
                    CurrentView = new ErrorViewModel(ex.Message);
                }
            }
            // Runs independently of the block above, so the shown session may both reload and
            // check dependant grids.
            if (dependantSessions.Contains(SessionId))
            {
                await CheckForDependantGrids();
            }
            
        }

        private void UpdateGridPositions(IReadOnlyCollection<SessionCompetitorInfo> sessionCompetitors)
        {
            _logger.Info(
                $"Initializing SessionGrid for session {SessionId}, competitors [{string.Join(",", sessionCompetitors.Select(c => c.Name))}]");

            // Grid initialisation must come before UpdateKartStates so kart states are computed
            // against the new competitors.
            SessionGrid.InitializeForSession(SessionInfo,  sessionCompetitors, UpdateCompetitorKarts);
            UpdateKartStates();
            RefreshTasks();
        }
    }
}
