/*
 * Manages arrive-and-drive mode, per-competitor run changes (tyres, booked duration, waiting
 * queues per event), decoder restarts, message subscriptions and engine disposal. Arrive-and-drive
 * settings are stored as JSON in the app-data folder, and state changes are pushed out through
 * observables. Many public methods take the shared _lock before reading or changing the current
 * Race and Event. Notifications such as OnResultsChanged and _competitorQueueChanged are usually
 * raised after the lock is released. Subscriptions built in InitializeSubscriptions filter on the
 * current Race or Event, hand their work to _scheduler, and are stored in _disposables, which
 * Dispose tears down.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Model;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Transform;
using RaceManagement.Core;
using RaceManagement.Core.Data;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Infrastructure;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Timing.Engine.Interface;
using RaceManagement.Timing.Engine.Messages;
using RaceManagement.Timing.Engine.Model;
using Session = RaceManagement.Core.Model.Session;
using Timer = System.Timers.Timer;

namespace RaceManagement.Timing.Engine
{
	public partial class TimingEngine : ITimingEngine, IDisposable
	{
		/// <summary>
		/// A null status is ignored completely, so neither the cached status nor any listener
		/// changes. When save is true the status is also written to the session, and the change is
		/// always announced, with race id 0 when no race is loaded.
		/// </summary>
		private void UpdateWeatherStatus(WeatherStatus status, bool save)
		{
			using (_instrumentation.Instrument())
			{
				if (status == null)
				{
					return;
				}

				_currentWeatherStatus = status;

				if (save)
				{
					SetSessionWeather(status);
				}

				OnWeatherChanged(Race?.Id ?? 0, status);
			}
		}

		public IObservable<ArriveAndDriveState> ArriveAndDriveStateChanged
		{
			get { return _arriveAndDriveStateChanged; }
		}

		public IObservable<Unit> ArriveAndDriveSettingsChanged
		{
			get { return _arriveAndDriveSettingsChanged; }
		}

		/// <summary>
		/// When the file is missing, or reading or parsing it throws (the error is logged), a
		/// settings object with Enabled false is returned instead.
		/// </summary>
		public ArriveAndDriveSettings GetArriveAndDriveSettings()
		{
			using (_instrumentation.Instrument())
			{
				try
				{
					string jsonFilePath = PrivenexFolders.GetAppDataPath("ArriveAndDrive.json");

					if (File.Exists(jsonFilePath))
					{
						return JsonConvert.DeserializeObject<ArriveAndDriveSettings>(
							File.ReadAllText(jsonFilePath));
					}
				}
				catch (Exception ex)
				{
					_logger.Error("Unable to load arrive and drive settings.", ex);
				}

				return new ArriveAndDriveSettings() { Enabled = false };
			}
		}

		/// <summary>
		/// The file is written before the in-memory settings, the state and the change notification
		/// are updated. A failure while writing is logged and leaves all three untouched.
		/// </summary>
		public void SaveArriveAndDriveSettings(ArriveAndDriveSettings settings)
		{
			using (_instrumentation.Instrument())
			{
				try
				{
					string jsonFilePath = PrivenexFolders.GetAppDataPath("ArriveAndDrive.json");
					string directory = Path.GetDirectoryName(jsonFilePath);

					// WriteAllText does not create missing folders, so the app-data folder is made
					// first.
					if (!Directory.Exists(directory))
					{
						Directory.CreateDirectory(directory);
					}

					string json = JsonConvert.SerializeObject(settings);
					File.WriteAllText(jsonFilePath, json);
					_arriveAndDriveSettings = settings;
					// Saving replaces whatever state was current, including Running, with Started
					// when enabled or NotStarted otherwise.
					SetArriveAndDriveState(
						settings.Enabled ? ArriveAndDriveState.Started : ArriveAndDriveState.NotStarted);
					_arriveAndDriveSettingsChanged.OnNext(Unit.Default);
				}
				catch (Exception ex)
				{
					_logger.Error("Error saving arrive and drive settings.", ex);
				}
			}
		}

		/// <summary>
		/// Returns (success, message, session id). It refuses with (false, message, -1) while a
		/// race is running; otherwise it sets the state to Running and returns whatever
		/// StartArriveAndDriveSession reports.
		/// </summary>
		public Tuple<bool, string, int> StartArriveAndDrive(int eventId)
		{
			using (_instrumentation.Instrument())
			{
				lock (_lock)
				{
					if (Race != null && CurrentRaceState == RaceState.Running)
					{
						return Tuple.Create(false, "Anther session is already running", -1);
					}

					SetArriveAndDriveState(ArriveAndDriveState.Running);

					return StartArriveAndDriveSession(eventId);
				}
			}
		}

		/// <summary>
		/// Unlike the overload above, this one does no running-race check, passes no event id and
		/// discards the start result.
		/// </summary>
		public void StartArriveAndDrive()
		{
			using (_instrumentation.Instrument())
			{
				lock (_lock)
				{
					SetArriveAndDriveState(ArriveAndDriveState.Running);
					StartArriveAndDriveSession(null);
				}
			}
		}

		/// <summary>
		/// Acts only when the loaded event is an arrive-and-drive event: it ends the race, then
		/// timing for the event, then marks the state Stopped. Otherwise it does nothing and the
		/// state is unchanged.
		/// </summary>
		public void StopArriveAndDrive()
		{
			using (_instrumentation.Instrument())
			{
				lock (_lock)
				{
					if (Race != null && Event != null && Event.IsArriveAndDriveEvent)
					{
						EndRace(Race.Id);
						EndTimingForEvent(Event.Id, false);
						SetArriveAndDriveState(ArriveAndDriveState.Stopped);
					}
				}
			}
		}

		/// <summary>
		/// Ignored unless the loaded arrive-and-drive event has this id. With separate sessions it
		/// only sets _forceNextArriveAndDriveSession for other code to act on; otherwise the next
		/// session starts at once.
		/// </summary>
		public void StartNextArriveAndDriveRun(int eventId)
		{
			using (_instrumentation.Instrument())
			{
				lock (_lock)
				{
					if (Race != null && Event != null && Event.Id == eventId && Event.IsArriveAndDriveEvent)
					{
						if (Event.RunSeparateSessions.IsTrue())
						{
							_forceNextArriveAndDriveSession = true;
						}
						else
						{
							StartArriveAndDriveSession(Event.Id);
						}
					}
				}
			}
		}

		/// <summary>
		/// Repeat calls return early once _disposed is set. Timers and the scheduler are disposed
		/// before the subscriptions that observe on that scheduler, and the passing session is
		/// disposed last and nulled.
		/// </summary>
		public void Dispose()
		{
			if (_disposed)
			{
				return;
			}

			_logger.Info("Disposing timing engine");

			using (_instrumentation.Instrument())
			{
				_sessionTimer.SafeDispose();
				_arriveAndDriveTimer.SafeDispose();
				(_scheduler as IDisposable).SafeDispose();

                //Some of the other stuff running in the timing engine
                //_disposables is the subscriptions, which we want to kill
                //_timingDevices is the loop recorders and decoder management 
                //_passingSession is the Nhibernate session which records the passings

				RecordCurrentSession(null);

				foreach (var disposable in _disposables)
				{
					disposable.SafeDispose();
				}

				_disposables.Clear();
				_timingDevices.Dispose();
				_passingSession.SafeDispose();
				_passingSession = null;
				_disposed = true;
			}
		}

		/// <summary>
		/// Changes the tyre only on an active competitor of the current race; a wrong session or an
		/// unknown competitor returns early.
		/// </summary>
		public void TyresAssigned(int sessionId, int raceCompetitorId, TyreType tyreType)
		{
			using (_instrumentation.Instrument())
			{
				lock (_lock)
				{
					try
					{
						if (Race == null || Race.Id != sessionId)
						{
							return;
						}

						RaceCompetitor raceCompetitor =
							Race.ActiveRaceCompetitors.FirstOrDefault(x => x.Id == raceCompetitorId);

						if (raceCompetitor == null)
						{
							return;
						}

						raceCompetitor.TyreType = tyreType;
					}
					catch (Exception ex)
					{
						_logger.Warn(
							"Unable to register tyre allocation for racecompetitor " + raceCompetitorId,
							ex);
					}
				}

				// Reached after a successful assignment or after a logged failure; the early
				// returns above skip it.
				OnResultsChanged();
			}
		}

		/// <summary>
		/// A queue is created for an event on first use. The event competitor is loaded in a
		/// short-lived session with its competitor, booking and booked sessions fetched eagerly.
		/// </summary>
		public void AddCompetitorToQueue(int eventId, int eventCompetitorId, int bookedSessionId)
		{
			using (_instrumentation.Instrument())
			{
				lock (_lock)
				{
					Queue<CompetitorQueueEntry> queue;

					if (!_competitorQueue.TryGetValue(eventId, out queue))
					{
						queue = new Queue<CompetitorQueueEntry>();
						_competitorQueue[eventId] = queue;
					}

					using (IResolutionContext context = _serviceLocator.CreateResolutionContext())
					using (ISession session = context.Resolve<ISession>())
					{
						EventCompetitor eventCompetitor =
							session.Query<EventCompetitor>()
								.Where(ec => ec.Id == eventCompetitorId)
								.Fetch(ec => ec.Competitor)
								.Fetch(ec => ec.Booking)
								.ThenFetchMany(b => b.Sessions)
								.ToList()
								.FirstOrDefault();

						if (eventCompetitor != null)
						{
							BookedSession bookedSession =
								eventCompetitor.Booking.Sessions.FirstOrDefault(x => x.Id == bookedSessionId);

							// This exception is not caught here, so it leaves the method after the
							// lock is released, and no queue notification is sent.
							if (bookedSession == null)
							{
								throw new ArgumentException(
									"Booked session " + bookedSessionId + " not found",
									"bookedSessionId");
							}

							queue.Enqueue(
								new CompetitorQueueEntry()
								{
									EventCompetitorId = eventCompetitor.Id,
									CompetitorName = eventCompetitor.Competitor.Name,
									BookedSessionId = bookedSessionId,
									RunDuration = bookedSession.Duration
								});
						}
					}
				}

				// Raised even when the event competitor was not found and nothing was enqueued.
				_competitorQueueChanged.OnNext(eventId);
			}
		}

		public IEnumerable<CompetitorQueueEntry> GetCompetitorQueue(int eventId)
		{
			using (_instrumentation.Instrument())
			{
				Queue<CompetitorQueueEntry> queue;
				// Returns a copy of the queue, taken without _lock, or an empty sequence for an
				// event with no queue.
				return _competitorQueue.TryGetValue(eventId, out queue) ? queue.ToList() : Enumerable.Empty<CompetitorQueueEntry>();
			}
		}

		public void UpdateRunDuration(int sessionId, int raceCompetitorId, SessionDuration duration)
		{
			UpdateRunDuration(sessionId, new[] { raceCompetitorId }, duration);
		}

		/// <summary>
		/// Only listed competitors that are active in the current race and whose run is not
		/// complete are changed, in memory and then in the database. For example, with ids {5, 7}
		/// where 7 has finished, only 5 is updated and wasUpdated becomes true. Errors are logged,
		/// not thrown.
		/// </summary>
		public void UpdateRunDuration(int sessionId, int[] raceCompetitorIds, SessionDuration duration)
		{
			using (_instrumentation.Instrument())
			{
				bool wasUpdated = false;

				lock (_lock)
				{
					try
					{
						List<int> updatedRaceCompetitorIds = new List<int>();

						if (Race != null && sessionId == Race.Id)
						{
							foreach (RaceCompetitor raceCompetitor in Race.ActiveRaceCompetitors)
							{
								if (raceCompetitorIds.Contains(raceCompetitor.Id)
									&& !raceCompetitor.RunComplete.IsTrue())
								{
									raceCompetitor.BookedDuration = duration;
									wasUpdated = true;
									updatedRaceCompetitorIds.Add(raceCompetitor.Id);
								}
							}
						}

						using (IResolutionContext context = _serviceLocator.CreateResolutionContext())
						using (IStatelessSession session = context.Resolve<IStatelessSession>())
						using (ITransaction tran = session.BeginTransactionEx())
						{
							// Rows are reloaded by the ids changed in memory. A stateless session
							// does not track changes, so each row gets its own Update call inside
							// the transaction.
							List<RaceCompetitor> raceCompetitors =
								session.Query<RaceCompetitor>()
									.Where(x => updatedRaceCompetitorIds.Contains(x.Id))
									.ToList();

							foreach (RaceCompetitor raceCompetitor in raceCompetitors)
							{
								raceCompetitor.BookedDuration = duration;
								session.Update(raceCompetitor);
							}

							tran.Commit();
						}
					}
					catch (Exception ex)
					{
						_logger.Error("Unable to update race competitor duration", ex);
					}
				}

				// Results are announced only if a competitor changed in memory, not because of the
				// database write.
				if (wasUpdated)
				{
					OnResultsChanged();
				}
			}
		}

		public IEnumerable<SessionEvent> GetSessionEventsForCurrentSession(params SessionEventType[] eventTypes)
		{
			using (_instrumentation.Instrument())
			{
				using (IResolutionContext context = _serviceLocator.CreateResolutionContext())
				using (IReadOnlySession session = context.Resolve<IReadOnlySession>())
				{
					var query = session.QueryOver<SessionEvent>()
						.Where(ev => ev.Session.Id == Race.Id);

					// A null or empty eventTypes returns every event for the current session;
					// otherwise only events of the listed types are returned.
					if (eventTypes != null && eventTypes.Any())
					{
						query = query.WhereRestrictionOn(ev => ev.Type).IsIn(eventTypes);
					}

					return query.List();
				}
			}
		}

		/// <summary>
		/// A restart is refused once the current race has any complete lap. With no race loaded the
		/// devices are always restarted.
		/// </summary>
		public void RestartDecoders()
		{
			if (Race != null)
			{
				if (Race.GetAllLaps().Where(l => l.IsComplete).Any())
				{
					_logger.Info($"Ignoring decoder restart request - session {Race.Id} [{Race.Name}] has passings");
					return;
				}
			}

			_timingDevices.RestartDevices();
		}

		/// <summary>
		/// Returns false only when no race is loaded or the id does not match. An unknown
		/// competitor still returns true without ending anything, and the lookup covers all race
		/// competitors, not just active ones.
		/// </summary>
		public bool EndRun(int sessionId, int raceCompetitorId, bool printCompetitorResult)
		{
			using (_instrumentation.Instrument())
			{
				lock (_lock)
				{
					if (Race == null || Race.Id != sessionId)
					{
						return false;
					}

					RaceCompetitor competitor =
						Race.RaceCompetitors.FirstOrDefault(x => x.Id == raceCompetitorId);

					if (competitor != null)
					{
						EndRun(competitor, printCompetitorResult, 1);
					}

					return true;
				}
			}
		}

		/// <summary>
		/// Each stream is filtered against the current Race or Event when the message arrives, then
		/// moved onto _scheduler so handlers run there. Every handle goes into _disposables so
		/// Dispose can end them.
		/// </summary>
		private void InitializeSubscriptions()
		{
			_disposables.Add(
				_sessionTimer.RemainingDuration
					.Where(CanHandleDuration)
					.ObserveOn(_scheduler)
					.Subscribe(HandleDuration));

			_disposables.Add(
				_sessionTimer.SessionTime
					.Where(CanHandleRaceTime)
					.ObserveOn(_scheduler)
					.Subscribe(HandleRaceTime));

			// Only race-type sessions are ended automatically when the session timer ends.
			_disposables.Add(
				_sessionTimer.SessionEnded
					.Where(x => Race != null && Race.SessionType.IsRace)
					.ObserveOn(_scheduler)
					.Subscribe(x => EndRace(Race.Id)));

			_disposables.Add(
				_messenger.Register<CompetitorDetailsChanged>()
					.Where(CanHandleCompetitorDetailsChanged)
					.ObserveOn(_scheduler)
					.Subscribe(HandleCompetitorDetailsChanged));

			_disposables.Add(
				_messenger.Register<RaceCompetitorLapAdjustmentChanged>()
					.Where(CanHandleLapAdjustmentChanged)
					.ObserveOn(_scheduler)
					.Subscribe(HandleLapAdjustmentChanged));

			_disposables.Add(
				_messenger.Register<KartAssignmentMessage>()
					.Where(x => Race != null && x.SessionId == Race.Id)
					.ObserveOn(_scheduler)
					.Subscribe(HandleKartAssignment));

			_disposables.Add(
				_messenger.Register<TransponderMapChanged>()
					.Where(CanHandleTransponderMapChanged)
					.ObserveOn(_scheduler)
					.Subscribe(HandleTransponderMapChanged));

			_disposables.Add(
				_messenger.Register<RaceGridChanged>()
					.Where(x => Event != null && x.EventId == Event.Id)
					.ObserveOn(_scheduler)
					.Subscribe(HandleRaceGridChanged));

			_disposables.Add(
				_messenger.Register<SessionChanged>()
					.Where(x => Race != null && x.SessionId == Race.Id)
					.ObserveOn(_scheduler)
					.Subscribe(HandleSessionChanged));

			// Messages where the old and new transponder are equal are dropped.
			_disposables.Add(
				_messenger.Register<KartTransponderChanged>()
					.Where(x => Race != null && x.OldTransponder != x.NewTransponder)
					.ObserveOn(_scheduler)
					.Subscribe(x => OnKartTransponderChanged(x.Kart, x.OldTransponder, x.NewTransponder)));

			_disposables.Add(
				_messenger.Register<TransponderChanged>()
					.Where(msg => Race != null)
					.ObserveOn(_scheduler)
					.Subscribe(HandleTransponderChanged));

			_disposables.Add(_messenger.Register<EventChanged>()
				.Where(CanHandleEventChanged)
				.ObserveOn(_scheduler)
				.Subscribe(HandleEventChanged));

			// URL changes are handled whether or not a race is loaded.
			_disposables.Add(_messenger.Register<WebPublisherUrlChanged>()
				.ObserveOn(_scheduler)
				.Subscribe(HandleWebPublisherUrlChanged));
		}

		/// <summary>
		/// For arrive-and-drive events, results are re-sent when the seconds part is 0, 15, 30 or
		/// 45. Intermediate prints fire on the first tick of a new whole run minute that is a
		/// multiple of the interval. For example, with interval 5, a run time of 10:30 gives
		/// runMinutes 10; if the last print was at 5 it prints and stores 10, and later ticks in
		/// minute 10 are skipped.
		/// </summary>
		private void OnSessionTimeChanged(TimeSpan sessionTime, TimeSpan runTime)
		{
			if (Event != null && Event.IsArriveAndDriveEvent && sessionTime.Seconds % 15 == 0)
			{
				OnResultsChanged();
			}

			if (Race != null
				&& Race.IntermediateResultInterval > 0
				&& runTime > TimeSpan.Zero)
			{
				int runMinutes = (int)runTime.TotalMinutes;

				if (runMinutes > _lastIntermediatePrint
					&& runMinutes % Race.IntermediateResultInterval == 0)
				{
					// Printing runs on the thread pool. The lambda reads Race when the task runs,
					// not when it is queued.
					Task.Run(() => PrintResult(Race.Id, 1, "AutoIntervalPrint"));
					_lastIntermediatePrint = runMinutes;
				}
			}
		}

		public void OnKartTransponderChanged(Kart kart, int oldTx, int newTx)
		{
			// Every key pointing at this kart is removed first so the old transponder no longer
			// resolves to it. The kart is then stored under kart.TransponderNumber, not newTx.
			foreach (var entry in _karts.Where(x => x.Value.Id == kart.Id).ToList())
			{
				_karts.Remove(entry.Key);
			}

			_karts[kart.TransponderNumber] = kart;

			if (Race != null && LatestResult != null)
			{
				// A kart already in the latest result only gets its kart mapping refreshed;
				// otherwise a new event competitor and race competitor are built for it.
				CompetitorInfo competitorInfo =
					LatestResult.Value.Result.FirstOrDefault(x => x.CompetitorKart.Id == kart.Id);

				if (competitorInfo != null)
				{
					AddCompetitorKartMapping(competitorInfo.RaceCompetitorId, new[] { kart.Id });

					return;
				}
				else
				{
					// IF it does not exist in the session, re-create it, just as CreateRace would do.

					EventCompetitor eventCompetitor = CreateCompetitorForKart(kart);

					RaceCompetitor raceCompetitor =
						AddCompetitorMapping(eventCompetitor.Id, kart.TransponderNumber, false, kart);

					UpdateCompetitor(raceCompetitor);
				}
			}
		}
	}
}
