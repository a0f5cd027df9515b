/*
 * Keeps one timing session's screen in step with notifications from the timing service and also
 * holds the display toggles and the entry points for editing competitors. The handlers ignore
 * messages for other sessions. They update shared state such as `_sessionEvents`, `SessionInfo`,
 * `MappedTransponders` and each competitor's kart list. Most handlers then call
 * `RefreshItemsAndActions`, `RefreshTasks` or `UpdateKartStates` so that actions, tasks and kart
 * states are recomputed from that state. `OnDeactivate` undoes the per-activation wiring: flyout
 * registrations, key handlers and notification subscriptions.
 */
using ObriNo.Core.Extensions;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNo.UI.Modules.Timing;
using ObriNoService.Client;
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using Caliburn.Micro;
using GongSolutions.Wpf.DragDrop;
using OxyPlot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Xml.Serialization;

namespace ObriNo.UI.CommonViews.TimingScreens
{
	public partial class TimingSessionViewModel : ScreenEx, IDropTarget, IDragSource, IDisposable
	{
		/// <summary>
		/// On deactivation, each flyout view model is unregistered through the messenger, each key
		/// handler is disposed, and the current view is deactivated if it supports `IDeactivate`.
		/// The notification subscriptions are then released.
		/// </summary>
		protected override void OnDeactivate(bool close)
		{
			base.OnDeactivate(close);
			_flyoutViewModels.ForEach(vm => _messenger.Send(new UnregisterFlyout
			{
				FlyoutViewModel = vm
			}));
			_keyHandlers.ForEach(d => d.Dispose());
			(CurrentView as IDeactivate)?.DeactivateAsync(close);

			foreach (var subscription in _subscriptions)
			{
				subscription.SafeDispose();
			}
			// The list is emptied after disposal so that a later deactivation does not dispose the
			// same subscriptions a second time.
			_subscriptions.Clear();
		}

		/// <summary>
		/// Only an event for this session whose id is not yet in the list is added. A repeated
		/// notification with a known id is ignored. The array is replaced by a new one with the
		/// event appended. For example, 3 events plus a new id gives a 4-element array.
		/// </summary>
		private void OnSessionEventAdded(SessionEventAdded sessionEvent)
		{
			if (sessionEvent.SessionId == SessionId && _sessionEvents.All(e => e.SessionEventId != sessionEvent.SessionEventId))
			{
				_sessionEvents = _sessionEvents.
					Concat(new[]
					{
						new SessionEventInfo
						{
							SessionEventId = sessionEvent.SessionEventId,
							EventDate = sessionEvent.EventDateTime,
							EventType = sessionEvent.Type,
							Text = sessionEvent.Text
						}
					}).ToArray();
				RefreshItemsAndActions();
			}
		}

		/// <summary>
		/// Events with an unknown id are not added here; only matching entries are changed in
		/// place. Every entry with that id is updated, so duplicates stay consistent.
		/// </summary>
		private void OnSessionEventUpdated(SessionEventUpdated sessionEvent)
		{
			if (sessionEvent.SessionId == SessionId && _sessionEvents.Any(e => e.SessionEventId == sessionEvent.SessionEventId))
			{
				foreach (var existing in _sessionEvents)
				{
					if (existing.SessionEventId == sessionEvent.SessionEventId)
					{
						existing.EventDate = sessionEvent.EventDateTime;
						existing.EventType = sessionEvent.Type;
						existing.Text = sessionEvent.Text;
					}
				}
				RefreshItemsAndActions();
			}
		}

		/// <summary>
		/// A reload happens only when the event's `UseTransponderMap` flag differs from the cached
		/// settings. Settings are reloaded first because `LoadKarts` is given the new flag. Only
		/// then are karts filtered and `ShowUpdateTxMap` re-evaluated.
		/// </summary>
		private async Task OnEventUpdated(EventInfo newEventInfo)
		{
			_logger.Info($"Handling event updated {newEventInfo?.EventId}");
			if (newEventInfo.UseTransponderMap != _eventSettings.UseTransponderMap)
			{
				var result = await LoadEventSettings(_eventId);
				_eventSettings = result.Settings;
				await LoadKarts(_eventSettings.UseTransponderMap);
				FilterKarts();
				NotifyOfPropertyChange(() => ShowUpdateTxMap);
			}
		}

		/// <summary>
		/// The assignment is copied once into a read-only list so that the grid view and the live
		/// result view receive the same snapshot. After both are updated, kart states and tasks are
		/// recomputed.
		/// </summary>
		private void UpdateKartAssignment(int raceCompetitorId, bool persistentAssignment, int eventCompetitorId, IEnumerable<KartSummaryInfo> assignedKartIds)
		{
			var updatedKartAssignments = assignedKartIds.ToList().AsReadOnly();

			SessionGrid.UpdateKartAssignment(raceCompetitorId, persistentAssignment, eventCompetitorId, updatedKartAssignments);
			SessionLiveResult.UpdateKartAssignment(raceCompetitorId, persistentAssignment, eventCompetitorId, updatedKartAssignments);
			UpdateKartStates();
			RefreshTasks();
		}

		/// <summary>
		/// Keeps a transponder id on at most one kart number. A positive id is first cleared (set
		/// to 0) from every mapping that already holds it. Then the mapping for `kartNumber` is
		/// updated, or created if there is none. For example, if kart "12" holds 345 and kart "7"
		/// receives 345, "12" drops to 0 and "7" gets 345. An id of 0 or less skips the clearing
		/// step.
		/// </summary>
		private void OnTransponderMapUpdated(string kartNumber, int transponderId)
		{
			bool changed = false;

			if (transponderId > 0)
			{
				foreach (var matching in MappedTransponders.Where(x => x.TransponderId == transponderId))
				{
					MappedTranspondersView.EditItem(matching);
					matching.TransponderId = 0;
					changed = true;
				}
			}

			var mapped = MappedTransponders.FirstOrDefault(x => x.Number == kartNumber);
			if (mapped != null)
			{
				MappedTranspondersView.EditItem(mapped);
				mapped.TransponderId = transponderId;
				changed = true;
			}
			else
			{
				mapped = new MappedTransponderViewModel
				{
					Number = kartNumber,
					TransponderId = transponderId,
					Allocated = false
				};

				MappedTranspondersView.AddNewItem(mapped);
				MappedTranspondersView.CommitNew();
			}

			// Edits opened through `EditItem` are committed once here, after all changes to
			// existing mappings.
			if (changed)
			{
				MappedTranspondersView.CommitEdit();
			}

			// The child views are told after the map itself is updated, so they see the new
			// mapping.
			SessionGrid.OnTransponderMapUpdated(kartNumber, transponderId);
			SessionLiveResult.OnTransponderMapUpdated(kartNumber, transponderId);
		}

		/// <summary>
		/// `CurrentWeather` becomes null when the call fails or throws, so a weather error does not
		/// propagate to the caller.
		/// </summary>
		private async Task LoadWeather()
		{
			try
			{
				var response = await _timingServiceClient.GetSessionWeather(SessionId);
				CurrentWeather = response.Success ? response.Weather : null;
			}
			catch (Exception e)
			{
				_logger.Error("Error loading weather", e);
				CurrentWeather = null;
			}
		}

		/// <summary>
		/// Notifications for another session, or arriving before `SessionInfo` is set, are dropped.
		/// Finished, Cancelled and ResultConfirmed trigger a full reload that includes the result.
		/// Any other state is patched into `SessionInfo` locally, and the properties derived from
		/// it are re-raised.
		/// </summary>
		private async Task OnSessionStateChanged(int sessionId, string newState, SessionState newStatus, DateTime? newStartTime)
		{
			_logger.InfoFormat($"Handling session state changed for session {sessionId}, state: {newState}, sessionState: {newStatus}, startTime: {newStartTime}", Array.Empty<object>());
			if (SessionInfo == null || SessionInfo.SessionId != sessionId)
			{
				return;
			}

			if (newStatus == SessionState.Finished || newStatus == SessionState.Cancelled || newStatus == SessionState.ResultConfirmed)
			{
				await ReloadSessionInfo(SessionId, true);
			}
			else
			{
				SessionInfo.Status = newStatus;
				SessionInfo.State = newState;
				SessionInfo.SessionStartTime = newStartTime;

				NotifyOfPropertyChange(() => Status);
				NotifyOfPropertyChange(() => StatusHeader);
				NotifyOfPropertyChange(() => State);
				NotifyOfPropertyChange(() => EventCode);
				NotifyOfPropertyChange(() => ShowConfirmResult);
				NotifyOfPropertyChange(() => ConfirmResultText);
				NotifyOfPropertyChange(() => ShowRegenerateGrid);
				NotifyOfPropertyChange(() => ShowAutoPrintStatus);

				RefreshItemsAndActions();
				RefreshTasks();
				// Runs only on the local-patch path; the reload path does not call it here.
				await CheckForDependantGrids();
			}
		}

		/// <summary>
		/// `WithErrorHandling` may yield null. In that case, or when `Success` is false, nothing
		/// changes. `reloadResult` is passed on to `SetSessionInfo`.
		/// </summary>
		private async Task ReloadSessionInfo(int sessionId, bool reloadResult)
		{
			_logger.Info($"Reloading session info for session {sessionId}");
			var response = await WithErrorHandling(() => _timingServiceClient.GetSession(sessionId));

			if (response != null && response.Success)
			{
				await SetSessionInfo(sessionId, response.Session, false, true, reloadResult);

				NotifyOfPropertyChange(() => Status);
				NotifyOfPropertyChange(() => StatusHeader);
				NotifyOfPropertyChange(() => ShowConfirmResult);
				NotifyOfPropertyChange(() => ConfirmResultText);
				NotifyOfPropertyChange(() => ShowAutoPrintStatus);

				RefreshItemsAndActions();
				RefreshTasks();
			}
		}

		/// <summary>
		/// A change to the confirmed result reloads the session without the result. For example,
		/// `confirmedResultChanged` true leads to `ReloadSessionInfo(sessionId, false)`.
		/// </summary>
		private async Task OnSessionUpdated(int sessionId, bool confirmedResultChanged)
		{
			_logger.Info($"Handling SessionUpdated for session {sessionId}, confirmedResultChanged: {confirmedResultChanged}");
			await ReloadSessionInfo(sessionId, !confirmedResultChanged);
		}
		
		/// <summary>
		/// Any result for this session marks it as the loaded session. The stored result is
		/// reloaded only when the status is ResultConfirmed. Exceptions are logged and not
		/// rethrown.
		/// </summary>
		private async Task OnResultChanged(SessionCurrentResult result)
		{
			if (result.SessionId != SessionId)
			{
				return;
			}
			try
			{
				IsCurrentlyLoadedSession = true;

				NotifyOfPropertyChange(() => Status);
				NotifyOfPropertyChange(() => StatusHeader);
				NotifyOfPropertyChange(() => ShowConfirmResult);
				NotifyOfPropertyChange(() => ConfirmResultText);
				NotifyOfPropertyChange(() => ShowAutoPrintStatus);

				RefreshItemsAndActions();

				if (SessionInfo != null && SessionInfo.Status == SessionState.ResultConfirmed)
				{
					await LoadSessionResult(SessionId, false, true);
				}
				UpdateKartStates();
				RefreshTasks();
			}
			catch (Exception e)
			{
				_logger.Error("Error handling result changed", e);
			}
		}

		/// <summary>
		/// The grid overlay appears only when the current view has no competitors and none of these
		/// hold: the generate-grids overlay is showing, transponders are auto-assigned, the
		/// transponder map is showing, or karts are showing. A null `CurrentView` or `SessionInfo`
		/// also hides it.
		/// </summary>
		public bool ShowGridOverlay => !ShowGenerateGridsOverlay && CurrentView != null && CurrentView.Competitors.Count == 0 && SessionInfo != null && !SessionInfo.AutoAssignTx && !ShowUpdateTxMap && !ShowKart;

		/// <summary>
		/// The value is pushed to the grid, live result and result views so that all three stay in
		/// step.
		/// </summary>
		public bool ShowNumber
		{
			get
			{
				return _showNumber;
			}
			set
			{
				Set(ref _showNumber, value, () => ShowNumber);
				SessionGrid.ShowNumber = value;
				SessionLiveResult.ShowNumber = value;
				SessionResult.ShowNumber = value;
			}
		}

		/// <summary>
		/// Besides pushing to the three child views, it re-raises `ShowGridOverlay` and
		/// `ShowKartsPanel`, since both read `ShowKart`.
		/// </summary>
		public bool ShowKart
		{
			get
			{
				return _showKart;
			}
			set
			{
				Set(ref _showKart, value, () => ShowKart);
				SessionGrid.ShowKart = value;
				SessionLiveResult.ShowKart = value;
				SessionResult.ShowKart = value;
				NotifyOfPropertyChange(nameof(ShowGridOverlay));
				NotifyOfPropertyChange(nameof(ShowKartsPanel));
			}
		}

		public bool ShowGenerateGridsOverlay
		{
			get
			{
				return _showGenerateGridsOverlay;
			}
			set
			{
				Set(ref _showGenerateGridsOverlay, value, () => ShowGenerateGridsOverlay);
			}
		}

		/// <summary>
		/// This and the toggles below it only store and notify. Apart from `ShowTyresColumn`, they
		/// are not pushed to the child views.
		/// </summary>
		public bool ShowClass
		{
			get
			{
				return _showClass;
			}
			set
			{
				Set(ref _showClass, value, () => ShowClass);
			}
		}

		public bool ShowSubClass
		{
			get
			{
				return _showSubClass;
			}
			set
			{
				Set(ref _showSubClass, value, () => ShowSubClass);
			}
		}

		public bool ShowNovice
		{
			get
			{
				return _showNovice;
			}
			set
			{
				Set(ref _showNovice, value, () => ShowNovice);
			}
		}

		public bool ShowSector1Column
		{
			get
			{
				return _showSector1Column;
			}
			set
			{
				Set(ref _showSector1Column, value, () => ShowSector1Column);
			}
		}

		public bool ShowSector2Column
		{
			get
			{
				return _showSector2Column;
			}
			set
			{
				Set(ref _showSector2Column, value, () => ShowSector2Column);
			}
		}

		public bool ShowSector3Column
		{
			get
			{
				return _showSector3Column;
			}
			set
			{
				Set(ref _showSector3Column, value, () => ShowSector3Column);
			}
		}

		public bool ShowChampPoints
		{
			get
			{
				return _showChampPoints;
			}
			set
			{
				Set(ref _showChampPoints, value, () => ShowChampPoints);
			}
		}

		public bool ShowGridColumn
		{
			get
			{
				return _showGridColumn;
			}
			set
			{
				Set(ref _showGridColumn, value, () => ShowGridColumn);
			}
		}

		public bool ShowPitStops
		{
			get
			{
				return _showPitStops;
			}
			set
			{
				Set(ref _showPitStops, value, () => ShowPitStops);
			}
		}

		/// <summary>
		/// Like `ShowNumber`, this is forwarded to all three child views.
		/// </summary>
		public bool ShowTyresColumn
		{
			get
			{
				return _showTyresColumn;
			}
			set
			{
				Set(ref _showTyresColumn, value, () => ShowTyresColumn);
				SessionGrid.ShowTyresColumn = value;
				SessionLiveResult.ShowTyresColumn = value;
				SessionResult.ShowTyresColumn = value;
			}
		}

		public bool ShowHistoryPanel
		{
			get
			{
				return _showHistoryPanel;
			}
			set
			{
				Set(ref _showHistoryPanel, value, () => ShowHistoryPanel);
			}
		}

		/// <summary>
		/// Syncs a competitor's kart list in one of two modes. When karts are known, `cvm.Karts` is
		/// made to match `allocatedKarts`. For example, current {1,2} and allocated {2,3} keep 2,
		/// add 3 and remove 1. Without karts, the list holds at most one entry, derived from the
		/// transponder map.
		/// </summary>
		private void UpdateCompetitorKarts(ICompetitorStatusViewModel cvm, IEnumerable<KartSummaryInfo> allocatedKarts)
		{
			if (Karts.Any())
			{
				var unusedKartIds = cvm.Karts.Select(x => x.KartId).ToList();

				if (allocatedKarts != null)
				{
					foreach (var id in allocatedKarts.Select(x => x.KartId))
					{
						if (!unusedKartIds.Contains(id))
						{
							var kart = Karts.FirstOrDefault(x => x.KartId == id);
							// New karts are not added to a competitor flagged `KartUnassigned`. An
							// added kart clears the message and the "UnmappedTx" status.
							if (kart != null && !cvm.KartUnassigned)
							{
								cvm.Karts.Add(new AllocatedKartViewModel
								{
									KartId = kart.KartId,
									Number = kart.Number,
									Name = kart.Name,
									KartUnassigned = cvm.KartUnassigned,
									NumberBgColour = kart.NumberBgColour,
									NumberFgColour = kart.NumberFgColour
								});

								cvm.Message = string.Empty;
								if (cvm.Status == "UnmappedTx")
								{
									cvm.Status = string.Empty;
								}
							}
						}
						else
						{
							// An id found here is removed from the unused set so that it survives
							// the removal pass. Its unassigned flag is refreshed.
							unusedKartIds.Remove(id);
							foreach (var k in cvm.Karts.Where(k => k.KartId == id))
							{
								k.KartUnassigned = cvm.KartUnassigned;
							}
						}
					}
				}

				// Only ids that still resolve in `Karts` are removed; an id absent from `Karts`
				// stays in the competitor's list.
				foreach (var kart in unusedKartIds.Select(id => Karts.FirstOrDefault(x => x.KartId == id)).Where(kart => kart != null))
				{
					var match = cvm.Karts.FirstOrDefault(x => x.KartId == kart.KartId);
					if (match != null)
					{
						cvm.Karts.Remove(match);
					}
				}

				RefreshTasks();
			}
			else
			{
				// In transponder-map mode, the mapping is matched by kart number first. It is
				// matched by transponder number only for an unassigned competitor.
				MappedTransponderViewModel matchingTx = null;

				if (!string.IsNullOrWhiteSpace(cvm.KartNumber))
				{
					matchingTx = MappedTransponders.FirstOrDefault(x => x.Number == cvm.KartNumber);
				}

				if (matchingTx == null && cvm.TransponderNumber > 0 && cvm.IsUnassigned)
				{
					matchingTx = MappedTransponders.FirstOrDefault(x => x.TransponderId == cvm.TransponderNumber);
				}

				var firstKart = cvm.Karts.FirstOrDefault();
				// With no mapping, or a first entry showing a different number, the list is
				// cleared. A matching entry just has its flags and colours refreshed.
				if (matchingTx == null || firstKart != null && firstKart.Number != matchingTx.Number)
				{
					cvm.Karts.Clear();
				}
				else if (firstKart != null)
				{
					firstKart.TxUnassigned = matchingTx.Unassigned;
					firstKart.NumberBgColour = cvm.NumberBgColour;
					firstKart.NumberFgColour = cvm.NumberFgColour;
				}

				// An entry is added when a mapping exists and the list was empty or was just
				// cleared, unless the competitor is kart-unassigned.
				if (matchingTx != null && (firstKart == null || firstKart.Number != matchingTx.Number))
				{
					if (!cvm.KartUnassigned)
					{
						cvm.Karts.Add(new AllocatedKartViewModel
						{
							Number = matchingTx.Number,
							TxUnassigned = matchingTx.Unassigned,
							NumberBgColour = cvm.NumberBgColour,
							NumberFgColour = cvm.NumberFgColour
						});
					}
				}

				UpdateKartStates();

				RefreshTasks();
			}
		}

		/// <summary>
		/// The timing state is stored whatever the session, since `CanTimeSession` depends on it.
		/// Events are reloaded only for this session.
		/// </summary>
		private async Task OnTimingStateChanged(int sessionId, TimingState? timingState)
		{
			_logger.Info($"Handling TimingStateChanged for session {sessionId}, state: {timingState}");
			_timingState = timingState;
			NotifyOfPropertyChange(() => CanTimeSession);
			if (sessionId == SessionId)
			{
				await LoadSessionEvents();
			}
		}

		/// <summary>
		/// The whole event array is replaced, unlike the add and update handlers. Any exception is
		/// logged and the previous events are kept.
		/// </summary>
		private async Task LoadSessionEvents()
		{
			try
			{
				var response = await WithErrorHandling(() => _timingServiceClient.GetSessionEvents(SessionId));
				if (response.Success)
				{
					_sessionEvents = response.SessionEvents;
					RefreshItemsAndActions();
				}
			}
			catch (Exception e)
			{
				_logger.Error("Error loading session events", e);
			}
		}

		public bool IsCurrentlyLoadedSession
		{
			get
			{
				return _isCurrentlyLoadedSession;
			}
			// `ShowChangeTransponder` and `ShowAutoPrintStatus` depend on this flag, so they are
			// re-raised.
			set
			{
				Set(ref _isCurrentlyLoadedSession, value, () => IsCurrentlyLoadedSession);
				NotifyOfPropertyChange(() => ShowChangeTransponder);
				NotifyOfPropertyChange(() => ShowAutoPrintStatus);
			}
		}

		/// <summary>
		/// A null session counts as id 0. The loaded-session check runs only when the id actually
		/// changes.
		/// </summary>
		private void OnTimingSessionChanged(SessionInfo sessionInfo)
		{
			_logger.Info($"OnTimingSessionChanged sessionId:{sessionInfo?.SessionId ?? 0}");
			try
			{
				var newId = sessionInfo?.SessionId ?? 0;
				if (newId != _currentTimingSessionId)
				{
					_currentTimingSessionId = newId;
					CheckIsCurrentTimingSession();
				}
			}
			catch (Exception e)
			{
				_logger.Error("Error handling TimingSessionChanged", e);
			}
		}
				
		/// <summary>
		/// `UpdateViewState` runs only when the loaded flag flips. The status-related properties
		/// are re-raised on every call.
		/// </summary>
		private void CheckIsCurrentTimingSession()
		{
			var wasCurrentlyLoaded = IsCurrentlyLoadedSession;
			IsCurrentlyLoadedSession = _currentTimingSessionId == SessionId;
			if (wasCurrentlyLoaded != IsCurrentlyLoadedSession)
			{
				UpdateViewState(false);
			}
			NotifyOfPropertyChange(() => CanTimeSession);
			NotifyOfPropertyChange(() => Status);
			NotifyOfPropertyChange(() => StatusHeader);
			NotifyOfPropertyChange(() => ShowConfirmResult);
			NotifyOfPropertyChange(() => ConfirmResultText);
			NotifyOfPropertyChange(() => ShowSetWeather);
			NotifyOfPropertyChange(() => ShowAutoPrintStatus);
			RefreshItemsAndActions();
		}

		public async Task AddCompetitors()
		{
			await _addCompetitorsFlyoutViewModel.Show(_eventId, SessionId);
		}

		public async Task ReorderGrid()
		{
			await _reorderGridFlyoutViewModel.Show(_eventId, SessionId);
		}

		/// <summary>
		/// A row without a usable competitor id (race id below 0 or event id below 1) and with no
		/// karts opens the assign flow. Otherwise the edit flyout gets the first kart's number,
		/// falling back to `vm.KartNumber`. Removal is allowed only for an unseen competitor with
		/// karts, in a session that is loaded or not yet started.
		/// </summary>
		public async Task EditGridCompetitor(GridCompetitorViewModel vm)
		{
			if ((vm.RaceCompetitorId < 0 || vm.EventCompetitorId < 1) && !Karts.Any())
			{
				AssignCompetitor(vm);
			}
			else
			{
				var kartNumber = vm.Karts.Select(x => x.Number).FirstOrDefault() ?? vm.KartNumber;
				var canRemove = !vm.Seen && (SessionInfo.IsCurrentlyLoadedSession || SessionInfo.Status == SessionState.NotStarted) && vm.Karts.Any();
				await _editGridCompetitorFlyoutViewModel.Show(_eventId, SessionId, vm.EventCompetitorId, vm.RaceCompetitorId, kartNumber, _eventSettings.CompetitorType, canRemove);
			}
		}

		/// <summary>
		/// After a finish or red flag, the row is edited as a result. Before that, an unassigned
		/// competitor goes to the assign flow. Otherwise the kart number comes from the transponder
		/// map or from the first kart.
		/// </summary>
		public async Task EditLiveCompetitor(CompetitorResultViewModel vm)
		{
			if (Status == SessionStatus.Finished || Status == SessionStatus.RedFlag)
			{
				_logger.Debug("Editing result competitor " + vm.ClassCode + " " + vm.CompetitorNumber + " " + vm.CompetitorName);
				await EditResultCompetitor(vm);
			}
			else 
			{
				if (vm.IsUnassigned && (vm.KartUnassigned || !Karts.Any()))
				{
					AssignCompetitor(vm);
				}
				else
				{
					string kartNumber = null;
					int? kartId = null;
					if (UseTransponderMap)
					{
						kartNumber = vm.KartNumber;
					}
					else
					{
						var kart = vm.Karts.FirstOrDefault();
						if(kart != null)
						{
							kartNumber = kart.Number;
							kartId = kart.KartId;
						}
					}
					await EditLiveCompetitor(vm.EventCompetitorId, vm.RaceCompetitorId, vm.ClassCode, vm.CompetitorNumber, vm.CompetitorName, kartNumber, kartId, vm.TyreType);
				}
			}
		}

		/// <summary>
		/// The flyout gets the pairs of number and `Allocated` flag for transponder mappings not
		/// marked `Unassigned`, and the ids of karts whose `Allocated` is false. It also gets the
		/// session and event settings.
		/// </summary>
		private async Task EditLiveCompetitor(int eventCompetitorId, int raceCompetitorId, string classCode, string competitorNumber, string competitorName, string kartNumber, int? kartId, TyreTypeInfo tyreType)
		{
			_logger.Debug("Editing live competitor " + classCode + " " + competitorNumber + " " + competitorName);
			var txIdsInUse = MappedTransponders.Where(x => !x.Unassigned).Select(x => Tuple.Create(x.Number, x.Allocated)).ToList();
			var kartIdsInUse = Karts.Where(x => !x.Allocated).Select(x => x.KartId).ToList();
			await _editLiveCompetitorFlyoutViewModel.Show(_eventId, SessionId, eventCompetitorId, raceCompetitorId, kartNumber, kartId, SessionInfo.ShowTyres, tyreType, UseTransponderMap, txIdsInUse, kartIdsInUse, SessionInfo.TimeStampPrecision, _eventSettings.CompetitorType, _eventSettings.IsImported);
		}
	}
}
