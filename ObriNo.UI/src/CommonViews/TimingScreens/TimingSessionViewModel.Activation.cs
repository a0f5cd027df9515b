/*
 * Wires the timing session screen to the timing service when it activates, and keeps its task list
 * and result view in step with what the service pushes. OnActivate subscribes to the client's
 * notification streams and drops most items that belong to other sessions. It logs some items
 * through LogInfo, moves each onto the dispatcher scheduler and routes it to a handler, keeping
 * every subscription in _subscriptions. LoadSessionResult fetches the result for the current class
 * filter, then rebuilds the result, penalties, kart states and the task list that RefreshTasks
 * maintains. The task actions open flyouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using ObriNo.UI.CommonViewModels;
using ObriNo.UI.Controls;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNo.UI.Modules.Timing;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using GongSolutions.Wpf.DragDrop;

namespace ObriNo.UI.CommonViews.TimingScreens
{
    public partial class TimingSessionViewModel : ScreenEx, IDropTarget, IDragSource, IDisposable
    {
        /// <summary>
        /// Adds or removes the clear-grid, clear-kart-allocations and regenerate-grids tasks. Each
        /// Add is guarded by Contains, so repeated calls never list a task twice. Tasks are offered
        /// only while the session is Pending and is not the currently loaded session.
        /// </summary>
        private void RefreshTasks()
        {
            // When there is no view or no competitor list, this yields an empty list, so every
            // Any() check below reads false.
            var competitors = CurrentView?.Competitors?.ToList() ?? Enumerable.Empty<ICompetitorStatusViewModel>().ToList();

            if (Status == SessionStatus.Pending && !IsCurrentlyLoadedSession)
            {
                // Clearing the grid is offered only when there is no grid type, the session does
                // not expect all competitors in groups, and at least one competitor is present.
                if (SessionInfo != null && SessionInfo.GridType == null && !SessionInfo.ExpectAllInGroups && competitors.Any())
                {
                    if (!Tasks.Contains(_clearGridTask))
                    {
                        Tasks.Add(_clearGridTask);
                    }
                }
                else
                {
                    Tasks.Remove(_clearGridTask);
                }
                // With the transponder map in use, this task is offered even when no competitor
                // holds a kart.
                if (UseTransponderMap || competitors.Any(x => x.Karts.Any()))
                {
                    if (!Tasks.Contains(_clearKartAllocationsTask))
                    {
                        Tasks.Add(_clearKartAllocationsTask);
                    }
                }
                else
                {
                    Tasks.Remove(_clearKartAllocationsTask);
                }

                if (SessionInfo != null && SessionInfo.CanRegenerateGrids == true)
                {
                    if (!Tasks.Contains(_regenerateGridsTask))
                    {
                        Tasks.Add(_regenerateGridsTask);
                    }
                }
                else
                {
                    Tasks.Remove(_regenerateGridsTask);
                }
            }
            else
            {
                // Outside a pending, not-loaded session, only the two clear tasks are withdrawn
                // here.
                Tasks.Remove(_clearGridTask);
                Tasks.Remove(_clearKartAllocationsTask);
            }
        }

        private void ClearKartAllocations()
        {
            // Keeps non-kart competitors that have karts or a non-blank kart number. Each becomes
            // (RaceCompetitorId, CompetitorName, kart numbers), with the numbers taken from Karts
            // when there are any. For example, a competitor with no Karts and KartNumber "12"
            // yields the array ["12"]. The query is deferred, so it runs when the flyout
            // enumerates it.
            var competitors = SessionGrid.Competitors.Where(x => !x.IsKartCompetitor && (x.Karts.Any() || !string.IsNullOrWhiteSpace(x.KartNumber)))
                .Select(x => Tuple.Create(x.RaceCompetitorId, x.CompetitorName, x.Karts.Any()
                    ? x.Karts.Select(k => k.Number).ToArray()
                    : new[] { x.KartNumber }));

            _clearKartAllocationsViewModel.Show(_eventId, SessionId, competitors);
        }

        private void ClearGrid()
        {
            _clearGridFlyout.Show(SessionId);
        }

        private void RegenerateHeatGrids()
        {
            // Handed to the flyout as its callback, so heat grids are printed only when the flyout
            // invokes it.
            async Task Action()
            {
                await PrintHeatGrids();
            }

            _regenerateHeatGridsFlyout.Show(_eventId, SessionInfo.Groups, Action);
        }

        /// <summary>
        /// Each warning gets DismissMessage as its dismiss action, so dismissing it removes it from
        /// SessionMessages.
        /// </summary>
        private void OnSessionWarning(string message)
        {
            SessionMessages.Add(new SessionMessageViewModel
            {
                MessageType = SessionMessageTypes.Warning,
                Message = message,
                DismissAction = DismissMessage
            });
        }

        private void OnWeatherChanged(WeatherStatusInfo weather)
        {
            CurrentWeather = weather;
        }

        private void DismissMessage(SessionMessageViewModel message)
        {
            SessionMessages.Remove(message);
        }

        /// <summary>
        /// When sessionChanged is true, the result is first reset with empty arrays, so the
        /// previous session's rows are not shown while the request runs. The reply is applied only
        /// if SessionId still equals sessionId, which drops answers for a session the screen has
        /// left. Exceptions are logged and not rethrown, and the completion line is logged either
        /// way.
        /// </summary>
        private async Task LoadSessionResult(int sessionId, bool sessionChanged, bool forceRecalculate = false)
        {
            _logger.Info($"Loading session result for session {sessionId}. SessionChanged {sessionChanged}");
            try
            {
                if (sessionChanged)
                {
                    SessionResult.InitializeForSession(
                            SessionInfo, new ConfirmedResultInfo[0],
                            new SessionClassInfo[0],
                            UpdateCompetitorKarts);
                }

                // The filter is read before the request so that the same selection can be passed
                // back to SetupFilter afterwards and kept.
                var existingFilter = GetClassFilterInfo();

                var res = await WithErrorHandling(() => _timingServiceClient.GetSessionResult(SessionId, existingFilter, forceRecalculate));
                if (res.Success && SessionId == sessionId)
                {
                    // ToDictionary throws on a duplicate RaceCompetitorId; the catch below logs
                    // that case.
                    _confirmedResult = res.Result.ToDictionary(x => x.RaceCompetitorId, x => x);
                    var records = SessionResult.InitializeForSession(
                        SessionInfo,
                        res.Result.ToList().AsReadOnly(),
                        res.ClassesInSession,
                        UpdateCompetitorKarts);
                    // SessionId can change during this await, so it is checked again before the
                    // record laps are updated.
                    await PenaltiesPanel.Initialize(SessionInfo, res.Result);
                    ShowApplyPenalties = true;
                    HasResultChanges = res.HasUnissuedChanges;
                    UpdateKartStates();
                    RefreshTasks();
                    if (SessionId == sessionId)
                    {
                        RecordLaps.UpdateRecordLaps(sessionId, records);
                    }
                    NotifyOfPropertyChange(nameof(GenerateGridText));
                    // The class column is shown only when the session has more than one class.
                    ShowClass = res.ClassesInSession.Length > 1;
                    SetupFilter(res.ClassesInSession, existingFilter);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error loading session result", ex);
            }
            _logger.Info($"Loading session result for session {sessionId} complete");
        }

        private ClassFilterInfo[] GetClassFilterInfo()
        {
            // An item is included when it is selected itself or any of its children is. SubClasses
            // holds the texts of the selected children, or an empty array when Children is null.
            // For example, an unselected parent whose child A is selected and child B is not gives
            // one entry with SubClasses ["A"]. With nothing selected, the result is an empty
            // array.
            return FilterContextItems.Where(x => x.Selected || x.Children != null && x.Children.Any(c => c.Selected))
                .Select(f => new ClassFilterInfo
                {
                    RaceClassId = f.Item.RaceClassId,
                    SubClasses = f.Children?.Where(c => c.Selected).Select(c => c.Text).ToArray() ?? new string[0]
                }).ToArray();
        }

        protected override void OnActivate()
        {
            // Everything runs inside one try, so a failing step is logged and the steps after it
            // are skipped.
            try
            {
                base.OnActivate();

                // Subscribe takes an Action, so each async lambda runs as async void: the stream
                // never waits for one handler to finish before delivering the next item.
                _subscriptions.Add(_timingServiceClient.SessionUpdated
                    .Where(x => x.SessionId == SessionId).Select(x => LogInfo(x, $"SessionUpdated [sid: {x.SessionId}]"))
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x => { await OnSessionUpdated(x.SessionId, x.ConfirmedResultChanged); }));

                // Null notifications are dropped before the log message reads x.SessionId.
                _subscriptions.Add(_timingServiceClient.TimingStateChanged
                    .Where(x => x != null).Select(x => LogInfo(x, $"TimingStateChanged [sid: {x.SessionId}, ts: {x.TimingState}]"))
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x => { await OnTimingStateChanged(x.SessionId, x.TimingState); }));

                // Not filtered by session; the null-conditional access lets a null session reach
                // OnTimingSessionChanged.
                _subscriptions.Add(_timingServiceClient.SessionChanged
                    .Select(x => LogInfo(x, $"SessionChanged [sid: {x?.Session?.SessionId}]"))
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(x => { OnTimingSessionChanged(x?.Session); }));

                // Passes changes for this session, every change while SessionInfo is null, and
                // changes to other sessions whose new status differs from this session's status.
                _subscriptions.Add(_timingServiceClient.SessionStateChanged
                    .Where(x => x.SessionId == SessionId || SessionInfo == null || x.NewStatus != SessionInfo.Status)
                    .Select(x => LogInfo(x, $"SessionStateChanged [sid: {x.SessionId}, {x.NewStatus} ({x.NewState})]"))
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x => { await OnSessionStateChanged(x.SessionId, x.NewState, x.NewStatus, x.StartTime); }));

                _subscriptions.Add(_timingServiceClient.SessionResultChanged
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x => { await OnResultChanged(x.Result); }));

                // Only additions that carry this session's id reload the session info.
                _subscriptions.Add(_timingServiceClient.CompetitorAdded
                    .Where(x => x.SessionId.HasValue && x.SessionId.Value == SessionId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x => await ReloadSessionInfo(x.SessionId.Value, true)));

                _subscriptions.Add(_timingServiceClient.KartAssigned
                    .Where(x => x.SessionId == SessionId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(x => UpdateKartAssignment(x.RaceCompetitorId, x.PersistentAssignment, x.EventCompetitorId, x.AssignedKarts)));

                _subscriptions.Add(_timingServiceClient.SessionGridChanged
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x => { await OnGridChanged(x.SessionId, x.DependantSessions); }));

                // The result is reloaded without a reset, because sessionChanged is false.
                _subscriptions.Add(_timingServiceClient.ConfirmedResultChanged
                    .Where(x => x.SessionId == SessionId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x => { await LoadSessionResult(x.SessionId, false); }));

                _subscriptions.Add(_timingServiceClient.SessionWarning
                    .Where(x => x.SessionId == SessionId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(x => OnSessionWarning(x.Message)));

                _subscriptions.Add(_timingServiceClient.SessionWeatherChanged
                    .Where(m => m.SessionId == SessionId)
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(m => OnWeatherChanged(m.WeatherStatus)));

                // This stream and the ones below are not filtered by session.
                _subscriptions.Add(_timingServiceClient.TransponderMapUpdated
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(x => OnTransponderMapUpdated(x.KartNumber, x.TransponderId)));

                _subscriptions.Add(_timingServiceClient.EventUpdated
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(async x => { await OnEventUpdated(x.NewEventInfo); }));

                _subscriptions.Add(_timingServiceClient.SessionEventAdded
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(OnSessionEventAdded));

                _subscriptions.Add(_timingServiceClient.SessionEventUpdated
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(OnSessionEventUpdated));

                _subscriptions.Add(_timingServiceClient.KartAdded
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(x => OnKartChanged(x.KartId, x.NewKartInfo)));

                _subscriptions.Add(_timingServiceClient.KartUpdated
                    .ObserveOn(_dispatcherScheduler)
                    .Subscribe(x => OnKartChanged(x.KartId, x.NewKartInfo)));

                // Each flyout view model is registered through the messenger on every activation.
                _flyoutViewModels.ForEach(vm => _messenger.Send(new RegisterFlyout() { FlyoutViewModel = vm }));

                if (CurrentView is IActivate activatable)
                {
                    // The returned task is not awaited, so activation carries on at once.
                    activatable.ActivateAsync();
                }

                if (SessionGrid == CurrentView)
                {
                    // Competitors load on the thread pool without being awaited, so the catch
                    // below never sees their exceptions.
                    Task.Run(async () => await LoadSessionCompetitors(false));
                }

                // F6 opens the change-transponder flyout with no transponder preselected. The
                // predicate passed to HandleKey reads _isCurrentlyLoadedSession at the moment the
                // key is pressed. The registration is kept in _keyHandlers.
                _keyHandlers.Add(_keyHandler.RegisterHandler(Key.F6, key => HandleKey(() => _isCurrentlyLoadedSession, () => ChangeTransponder(null))));

                // Called after every subscription is attached, so notifications sent from this
                // point on find their handlers in place.
                _timingServiceClient.Resynchronize();
            }
            catch (Exception ex)
            {
                _logger.Error("Error activating", ex);
            }
        }

        /// <summary>
        /// Logs the message and returns the item unchanged, which lets Select log inside a stream
        /// without altering it.
        /// </summary>
        private T LogInfo<T>(T item, string msg)
        {
            _logger.Info(msg);
            return item;
        }
    }
}
