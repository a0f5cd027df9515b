/*
 * Keeps a live list of each competitor's latest complete transponder passing in the current timing
 * session, and opens flyouts to fix passings that have no match. On activation it registers three
 * flyouts, subscribes to session, lap and transponder-map streams on the dispatcher scheduler, and
 * loads the transponder map. A session change clears all state and replays that session's laps
 * through OnLapsChanged. Lap updates are merged into a per-competitor dictionary, then sorted and
 * copied into the bound LastPassings rows in place, with a gap to the row above. Deactivation or
 * Dispose unregisters the flyouts and disposes the subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading.Tasks;

using ObriNo.Core;
using ObriNo.Core.Enums;
using ObriNo.Core.Model;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.CommonViews.Flyouts;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Messages;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;

using Caliburn.Micro;

namespace ObriNo.UI.CommonViews
{
	/// <summary>
	/// Activation and deactivation are paired: OnActivate adds subscriptions and registers flyouts,
	/// and OnDeactivate removes both.
	/// </summary>
	public class PassingOrderStatusViewModel : ScreenEx, IDisposable
	{
		private readonly IAssignKartFlyoutViewModel _assignKartFlyoutViewModel;
		private readonly IAssignTransponderFlyoutViewModel _assignTransponderFlyoutViewModel;
		private readonly IChangeTransponderFlyoutViewModel _changeTxFlyoutViewModel;
		private readonly IDispatcherScheduler _dispatcherScheduler;
		private readonly IMessenger _messenger;
		private readonly ITimingServiceClient _timingServiceClient;
		private readonly ITimingSettings _timingSettings;

		/// <summary>
		/// Zero means no session. The lap filter reads this on each notification, so laps from
		/// other sessions are dropped after a switch.
		/// </summary>
		private int _currentSessionId;
		private int _currentEventId;

		public PassingOrderStatusViewModel(ITimingServiceClient timingServiceClient, IDispatcherScheduler dispatcherScheduler, ITimingSettings timingSettings, IAssignKartFlyoutViewModel assignKartFlyoutViewModel, IAssignTransponderFlyoutViewModel assignTransponderFlyoutViewModel, IMessenger messenger,
			IChangeTransponderFlyoutViewModel changeTxFlyoutViewModel)
		{
			_timingServiceClient = timingServiceClient;
			_dispatcherScheduler = dispatcherScheduler;
			_timingSettings = timingSettings;
			_assignKartFlyoutViewModel = assignKartFlyoutViewModel;
			_assignTransponderFlyoutViewModel = assignTransponderFlyoutViewModel;
			_messenger = messenger;
			_changeTxFlyoutViewModel = changeTxFlyoutViewModel;

			LastPassings = new BindableCollection<LastPassingStateViewModel>();
		}

		/// <summary>
		/// Maps kart number to transponder id. It is replaced as a whole when the map loads and is
		/// changed one entry at a time by map updates. It is passed to the change-transponder
		/// flyout.
		/// </summary>
		private Dictionary<string, int> _transponderMap = new Dictionary<string, int>();
		/// <summary>
		/// Set per session from the session info and reset to false when the session ends. Together
		/// with the ShowTransponderMap setting, it picks which flyout EditLiveCompetitor opens.
		/// </summary>
		private bool _useTxMap;

		/// <summary>
		/// Holds the rows bound to the view. They are reused and rewritten in place on each lap
		/// update instead of being rebuilt.
		/// </summary>
		public IObservableCollection<LastPassingStateViewModel> LastPassings { get; }

		protected override async void OnActivate()
		{
			try
			{
				base.OnActivate();

				// 1. Register Flyouts
				_messenger.Send(new RegisterFlyout { FlyoutViewModel = _assignKartFlyoutViewModel });
				_messenger.Send(new RegisterFlyout { FlyoutViewModel = _assignTransponderFlyoutViewModel });
				_messenger.Send(new RegisterFlyout { FlyoutViewModel = _changeTxFlyoutViewModel });

				// 2. Subscribe to Session Changes (Latch)
				_subscriptions.Add(
					_timingServiceClient.SessionChanged
						.ObserveOn(_dispatcherScheduler)
						.Subscribe(async x => await OnSessionChanged(x.Session))
				);

				// 3. Subscribe to Status Updates
				_subscriptions.Add(
					_timingServiceClient.LapsChanged
						.ObserveOn(_dispatcherScheduler)
						.Where(s => s.SessionId == _currentSessionId) 
						.Subscribe(x => OnLapsChanged(x.ChangedLaps, x.MaxSequence)) 
				);

				// 4. Transponder Map Logic
				_subscriptions.Add(
					_timingServiceClient.TransponderMapUpdated
						.ObserveOn(_dispatcherScheduler)
						.Subscribe(x => OnTransponderMapUpdated(x.KartNumber, x.TransponderId))
				);

				// The map is fetched after the subscriptions are in place. On failure the previous
				// map stays.
				var mapResponse = await _timingServiceClient.GetTransponderMap();
				if (mapResponse.Success)
				{
					// Groups entries by kart number and keeps the first entry with a positive
					// transponder id, else the first entry. Example: kart "7" with entries for
					// transponder 0 and 1234 maps to 1234. A duplicate kart number therefore
					// yields one key, not an exception from ToDictionary.
					_transponderMap = mapResponse.Map
						.ToLookup(x => x.KartNumber)
						.Select(x => new { Number = x.Key, Map = x.FirstOrDefault(m => m.TransponderId > 0) ?? x.FirstOrDefault() })
						.Where(x => x.Map != null)
						.ToDictionary(x => x.Number, x => x.Map.TransponderId);
				}
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Adds a missing kart or overwrites the existing one, so a later update wins over the
		/// loaded map.
		/// </summary>
		private void OnTransponderMapUpdated(string kartNumber, int transponderId)
		{
			_transponderMap[kartNumber] = transponderId;
		}
		/// <summary>
		/// Subscriptions are disposed and the list is cleared, so a second call, for example from
		/// Dispose after deactivation, disposes nothing twice.
		/// </summary>
		protected override void OnDeactivate(bool close)
		{
			base.OnDeactivate(close);

			_messenger.Send(new UnregisterFlyout { FlyoutViewModel = _assignKartFlyoutViewModel });
			_messenger.Send(new UnregisterFlyout { FlyoutViewModel = _assignTransponderFlyoutViewModel });
			_messenger.Send(new UnregisterFlyout { FlyoutViewModel = _changeTxFlyoutViewModel });

			_subscriptions.ForEach(d => d.Dispose());
			_subscriptions.Clear();
		}

		/// <summary>
		/// Called from the view for a row. Rows that are matched are ignored. Otherwise it opens
		/// the assign-kart, change-transponder or assign-transponder flyout, in that order of
		/// preference.
		/// </summary>
		public async Task EditLiveCompetitor(LastPassingStateViewModel model)   
		{
			try
			{
				// Only handle unmatched transponders
				if (!model.IsUnmatchedTx) return;

				// A null KartId compares false with 0, so rows without a kart fall through to the
				// transponder flyouts.
				int? kartId = model.KartId;
				string kartName = model.KartName;

				// If kart exists -> show assign kart
				if (kartId > 0)
				{
					await _assignKartFlyoutViewModel.Show(
						_currentEventId,
						model.SessionId,
						kartId.Value,
						kartName);
					return;
				}

				// No kart yet -> change mapped transponder or assign transponder
				if (_timingSettings.ShowTransponderMap && _useTxMap)
				{
					await _changeTxFlyoutViewModel.Show(_currentSessionId, _transponderMap, model.TransponderNumber);
					return;
				}
				// If the session lookup fails, the flyout gets an empty group list rather than
				// nothing.
				var sessionResponse = await _timingServiceClient.GetSession(model.SessionId);
				int[] groupIds = sessionResponse.Success
					? sessionResponse.Session.Groups.Select(g => g.Id).ToArray()
					: new int[0];

				// The callback finds the first row for an event competitor and returns true with
				// its lap count and race competitor id. It returns null when no row has that event
				// competitor.
				await _assignTransponderFlyoutViewModel.Show(_currentEventId, model.SessionId, groupIds, ec =>
					LastPassings
						.Where(p => p.EventCompetitorId == ec)
						.Select(p => Tuple.Create(true, (short?)p.NumberOfLaps, p.RaceCompetitorId))
						.FirstOrDefault(),
					model.TransponderNumber, _useTxMap);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Runs on the dispatcher for each session notification. The same non-null session id
		/// returns early, so repeated notifications don't wipe the list.
		/// </summary>
		private async Task OnSessionChanged(SessionInfo sessionInfo)
		{
			try
			{
				if (sessionInfo != null && _currentSessionId == sessionInfo.SessionId)
					return;

				// Both the rows and the state dictionary are cleared before the session id
				// changes, so entries from the old session can't survive.
				LastPassings.Clear();
				_competitorLastLaps.Clear();

				if (sessionInfo == null)
				{
					_currentSessionId = 0;
					_currentEventId = 0;
					_useTxMap = false;
					return;
				}

				_currentSessionId = sessionInfo.SessionId;
				_currentEventId = sessionInfo.EventId;

				// "Session options" Show Transponder Map feature
				var eventSettingsResponse =
					await _timingServiceClient.GetEventSettings(sessionInfo.EventId);

				// When the event settings request fails, _useTxMap keeps its earlier value.
				if (eventSettingsResponse.Success)
				{
					_useTxMap = sessionInfo.UseTransponderMap;
				}

				var response = await _timingServiceClient.GetLaps(_currentSessionId);

				if (!response.Success || response.Laps.Length == 0)
					return;

				// The last lap's Sequence is passed as maxSequence, so the replay goes through the
				// same merge as live updates.
				var lastLap = response.Laps[response.Laps.Length - 1];
          
				OnLapsChanged(response.Laps, lastLap.Sequence);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// Keyed by RaceCompetitorId, with one state per competitor. Entries with negative keys are
		/// removed once another entry with the same transponder has a positive race competitor id.
		/// </summary>
		private readonly Dictionary<int, LastPassingStateViewModel> _competitorLastLaps = new Dictionary<int, LastPassingStateViewModel>();
		private readonly List<IDisposable> _subscriptions = new List<IDisposable>();
		/// <summary>
		/// Merges the laps into _competitorLastLaps, removes the promoted unmatched entries, then
		/// sorts the states and copies them into LastPassings. Only complete laps that came from a
		/// transponder are used.
		/// </summary>
		private void OnLapsChanged(LapInfo[] changedLaps, int maxSequence)
		{
			// Update lap state incrementally
			foreach (LapInfo changedLap in changedLaps)
			{
				foreach (CompetitorLapInfo competitorLap in changedLap.CompetitorLaps)
				{
					// Ignore partial and non transponder changes
					if (!competitorLap.IsComplete || !competitorLap.Source.HasFlag(LapSource.Transponder))
						continue;

					// A new state starts with the incoming Sequence. Because the stale check needs
					// a strictly greater stored Sequence, the first lap for a competitor is always
					// applied.
					if (!_competitorLastLaps.TryGetValue(competitorLap.RaceCompetitorId, out LastPassingStateViewModel state))
					{
						state = new LastPassingStateViewModel
						{
							SessionId = _currentSessionId,
							LastLapSequence = changedLap.Sequence
						};
						_competitorLastLaps[competitorLap.RaceCompetitorId] = state;
					}
					
					// Update lap state only if the laps aren't stale or last
					if (state.LastLapSequence > changedLap.Sequence && changedLap.Sequence <= maxSequence)
						continue;

					// Example: a stored Sequence of 12 with an incoming 10 and maxSequence 15 is
					// skipped above. An incoming 14 reaches this line and overwrites every field.
					state.LastLapSequence = changedLap.Sequence;
					state.RaceCompetitorId = competitorLap.RaceCompetitorId;
					state.EventCompetitorId = competitorLap.EventCompetitorId;
					state.CompetitorNumber = GetCompetitorNumber(competitorLap);
					// Uses PrimaryTimestamp unless it equals TimeStamp.Zero, then
					// FallbackTimestamp, and TimeStamp.Zero when that is null.
					state.LastLapTimestamp = 
						competitorLap.PrimaryTimestamp != TimeStamp.Zero 
							? competitorLap.PrimaryTimestamp 
							: competitorLap.FallbackTimestamp ?? TimeStamp.Zero;

					state.LastLaptime = competitorLap.LapTime;
					state.IsUnmatchedTx = competitorLap.IsUnassigned;
					state.TransponderNumber = competitorLap.TransponderId;
					state.NumberOfLaps = changedLap.LapNumber;
					state.LastLapNumber = changedLap.LapNumber;
					state.KartId = competitorLap.KartId;
					// With a kart id the competitor name is stored as KartName, otherwise the kart
					// number.
					state.KartName = competitorLap.KartId.HasValue? 
						competitorLap.CompetitorName : competitorLap.KartNumber;
				}
			}

			// Remove orphan unmatched entries that got promoted to matched
			foreach (KeyValuePair<int, LastPassingStateViewModel> unmatchedEntry in
				_competitorLastLaps.Where(l =>
					l.Key < 0 &&
					_competitorLastLaps.Values.Any(x =>
						x.TransponderNumber == l.Value.TransponderNumber &&
						x.RaceCompetitorId > 0)).ToList())
			{
				// The matches are collected with ToList before this loop, because removing from a
				// Dictionary while enumerating it throws.
				_competitorLastLaps.Remove(unmatchedEntry.Key);
			}

			// ----- Sort & rebuild UI collection -----
			
			var ordered = _competitorLastLaps.Values
				.OrderByDescending(x => x.IsCurrentLap) // Show 'Finished Laps' at bottom
				.ThenByDescending(x => x.LastLapSequence)
				.ThenBy(x => x.LastLapTimestamp)
				.ToList();

			// Remove extras
			while (LastPassings.Count > ordered.Count)
				LastPassings.RemoveAt(LastPassings.Count - 1);


			// Rows past the end were trimmed above and missing ones are added here, so
			// LastPassings ends with exactly one row per state.
			int index = 0;
			// The LastLapSequence of the first sorted state. Every row sharing it is flagged
			// IsCurrentLap below. An empty list gives 0.
			int topSeq = ordered.Count == 0 ? 0 : ordered[0].LastLapSequence; // used to mark last lap
			foreach (LastPassingStateViewModel state in ordered)
			{
				// Ensure collection item exists
				while (LastPassings.Count <= index)
				{
					LastPassings.Add(new LastPassingStateViewModel());
				}

				// Update properties (assumes LastPassingStateViewModel notifies changes)
				LastPassings[index].SessionId = state.SessionId;
				LastPassings[index].EventCompetitorId = state.EventCompetitorId;
				LastPassings[index].RaceCompetitorId = state.RaceCompetitorId;
				LastPassings[index].CompetitorNumber = state.CompetitorNumber;
				LastPassings[index].TransponderNumber = state.TransponderNumber;
				LastPassings[index].LastLapTimestamp = state.LastLapTimestamp;
				LastPassings[index].LastLaptime = state.LastLaptime;
				LastPassings[index].IsCurrentLap = state.LastLapSequence == topSeq;
				LastPassings[index].IsUnmatchedTx = state.IsUnmatchedTx;
				LastPassings[index].NumberOfLaps = state.NumberOfLaps;
				LastPassings[index].LastLapSequence = state.LastLapSequence;
				LastPassings[index].LastLapNumber = state.LastLapNumber;
				LastPassings[index].KartId = state.KartId;
				LastPassings[index].KartName = state.KartName;
				
				// Row index - 1 was already rewritten in this pass, so the gap compares against
				// the new values of the row above.
				if (index == 0)
				{
					// first row has no gap
					LastPassings[index].Gap = string.Empty;
				}
				else
				{
					// If this passing is earlier than the row above, the gap is measured from the
					// start of that row's lap (timestamp minus lap time). Example: a row above at
					// 100.0 s with a 30.0 s lap starts at 70.0 s, so this row at 75.5 s gives
					// "(5.500)". Otherwise it is the plain difference: 101.2 s after 100.0 s gives
					// "(1.200)".
					double gapSeconds =
						  state.LastLapTimestamp < LastPassings[index - 1].LastLapTimestamp
							  ? (state.LastLapTimestamp - (LastPassings[index - 1].LastLapTimestamp - LastPassings[index - 1].LastLaptime)).TotalSeconds
							  : (state.LastLapTimestamp - LastPassings[index - 1].LastLapTimestamp).TotalSeconds;

					// Don't format gap as timespan as it gets ridiculous on large negative gaps between current and previous lap
					// Formatting as timespan gave error 'Index and length must refer to a location within the string.Parameter name: length'
					LastPassings[index].Gap =
						  gapSeconds < 0 ? string.Empty : $"({gapSeconds:F3})";
				}

				index++;
			}
		}

		/// <summary>
		/// The competitor number is picked in order: the kart number if it isn't blank, then the
		/// competitor number for assigned laps, then "TX" plus the transponder id, e.g. 4521
		/// becomes "TX4521".
		/// </summary>
		private string GetCompetitorNumber(CompetitorLapInfo competitorLap)
		{
			if (!string.IsNullOrWhiteSpace(competitorLap.KartNumber))
			{
				return competitorLap.KartNumber;
			}

			if (!competitorLap.IsUnassigned)
			{
				return competitorLap.CompetitorNumber;
			}

			return $"TX{competitorLap.TransponderId}";
		}

		/// <summary>
		/// Disposal is the same as closing the screen.
		/// </summary>
		public void Dispose()
		{

			OnDeactivate(true);
		}
	}


	/// <summary>
	/// Serves both as the merge state in _competitorLastLaps and as a bound row in LastPassings.
	/// The merge copies the values field by field from one to the other.
	/// </summary>
	public class LastPassingStateViewModel : NotifyObject
	{
		private string _competitorNumber;
		private int _eventCompetitorId;
		private string _gap;
		private bool _isCurrentLap;
		private bool _isUnmatchedTx;
		private TimeStamp _lastLaptime;
		private TimeStamp _lastLapTimestamp;
		private int _numberOfLaps;
		private int _raceCompetitorId;
		private int _transponderNumber;

		public int EventCompetitorId
		{
			get => _eventCompetitorId;
			set => Set(ref _eventCompetitorId, value);
		}

		public int RaceCompetitorId
		{
			get => _raceCompetitorId;
			set => Set(ref _raceCompetitorId, value);
		}

		public string CompetitorNumber
		{
			get => _competitorNumber;
			set => Set(ref _competitorNumber, value);
		}

		public TimeStamp LastLapTimestamp
		{
			get => _lastLapTimestamp;
			set => Set(ref _lastLapTimestamp, value);
		}
          
		public TimeStamp LastLaptime  // added for gap calculation
		{
			get => _lastLaptime;
			set => Set(ref _lastLaptime, value);
		}

		public string Gap
		{
			get => _gap;
			set => Set(ref _gap, value);
		}

		public bool IsCurrentLap
		{
			get => _isCurrentLap;
			set => Set(ref _isCurrentLap, value);
		}
		public bool IsUnmatchedTx
		{
			get => _isUnmatchedTx;
			set => Set(ref _isUnmatchedTx, value);
		}
		public int TransponderNumber
		{
			get => _transponderNumber;
			set => Set(ref _transponderNumber, value);
		}
		public int NumberOfLaps
		{
			get => _numberOfLaps;
			set => Set(ref _numberOfLaps, value);
		}

		/// <summary>
		/// Unlike the properties above, these auto-properties don't go through Set.
		/// </summary>
		public string KartName { get; set; }  //Added for assigning kart & custom header naming
          
		public int? KartId { get; set; }  //Added for assigning kart
          
		public int SessionId { get; set; }  //Added for assigning kart
              
		public int LastLapNumber { get; set; }
          
		public int LastLapSequence { get; set; } //Added to avoid negative gap & fix overlapping positions
    }

	/// <summary>
	/// Describes one kart change for a race competitor.
	/// </summary>
	public class KartAssignmentHistoryViewModel
	{
		public int KartAssignmentHistoryId { get; set; }
		public int RaceCompetitorId { get; set; }
		public string RaceCompetitorName { get; set; }
		public int OldKartId { get; set; }
		public string OldKartNumber { get; set; }
		public int NewKartId { get; set; }
		public string NewKartNumber { get; set; }

		/// <summary>
		/// An OldKartId above zero means a change. Example: "Ann changed from kart 3 to kart 5".
		/// Zero or less gives "Ann assigned to kart 5".
		/// </summary>
		public string FormattedText =>
			OldKartId > 0 ? $"{RaceCompetitorName} changed from kart {OldKartNumber} to kart {NewKartNumber}" : $"{RaceCompetitorName} assigned to kart {NewKartNumber}";
	}

	/// <summary>
	/// Holds a single selection flag, stored through Set like the other view models here.
	/// </summary>
	public class SelectableItemViewModel : NotifyObject
	{
		private bool _isSelected;

		public bool IsSelected
		{
			get => _isSelected;
			set => Set(ref _isSelected, value);
		}
	}
}
