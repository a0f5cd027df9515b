/*
 * Tracks the state of the safety lights at flag points and publishes changes through two Rx
 * subjects. With no session loaded, the list of lights comes from every saved flag point that has
 * a safety light id. Otherwise it comes from the current session's track and is rebuilt only when
 * the track changes. SetFlagState writes into a per-flag dictionary of state and unconfirmed flag
 * that outlives these reloads, so UpdateFlagPoints can reapply it to each freshly built list.
 * Initialize fills the list before any session arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using ObriNo.Core.Enums;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Display;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Reports;

// ReSharper disable UseObjectOrCollectionInitializer

namespace RaceManagement.Timing.Engine.SafetyLights {
  
  public class SafetyLightService : ISafetyLightService {
    
    private bool _initialized;
    private readonly Subject<SafetyLight[]> _flagPointsChanged = new Subject<SafetyLight []>();
    private readonly Subject<SafetyLightStatus> _safetyLightStateChanged = new Subject<SafetyLightStatus>();
    /// <summary>
    /// Keyed by flag point id: the last applied state and whether it is unconfirmed, the inverse of
    /// the confirmed argument. Kept across list reloads and track changes.
    /// </summary>
    private readonly Dictionary<int, (SafetyLightState, bool)> _lightStates = new Dictionary<int, (SafetyLightState, bool)>();
    private readonly IReadOnlySession _nhSession;
    private readonly ILogger _logger;
    /// <summary>
    /// Exposed by FlagPointStates and pushed whole through FlagPointsChanged; a reload replaces the
    /// array, while state requests change its items in place.
    /// </summary>
    private SafetyLight[] _safetyLights = Array.Empty<SafetyLight>();
    private Track _currentTrack;
    private Session _session;

    public SafetyLightService(ITimingEngine timingEngine, IReadOnlySession nhSession, ILogger logger) {
      _nhSession = nhSession;
      _logger = logger;
      // Item2 of the event is the new session; it is stored first so ReloadFlagPoints can tell
      // whether one is loaded.
      timingEngine.SessionChanged.Subscribe(x => {
        var session = x.Item2;
        _session = session;
        OnSessionChanged(session);
      });
    }

    public IObservable<SafetyLight[]> FlagPointsChanged => _flagPointsChanged;

    public IObservable<SafetyLightStatus> SafetyLightStateChanged => _safetyLightStateChanged;

    public IEnumerable<SafetyLight> FlagPointStates => _safetyLights;
    
    public void Initialize() {
      _logger.Info("Initializing Safety light service");
      if (_initialized) {
        return;
      }

      try {
        OnSessionChanged(null);
        _initialized = true;
        _logger.Info("Initialization complete");
      }
      catch (Exception e) {
        // On failure _initialized stays false, so a later Initialize call tries the load again.
        _logger.Error("Initialization failed", e);
      }
    }

    public void ReloadFlagPoints() {
      // Saved flag points replace the list only while no session is loaded; a loaded session keeps
      // its track's list.
      if (_session is null) {
        OnSessionChanged(null);
      }
    }

    public void SetFlagState(int flagId, SafetyLightState state, bool confirmed, bool autoRequest) {
      // Id 255 applies the request to each flag point in the current list; any other id, listed or
      // not, gets its own stored entry.
      if (flagId == 255) {
        foreach (var flagPoint in _safetyLights) {
          UpdateFlagState(flagPoint.FlagPointId, state, confirmed, autoRequest);
        }
      }
      else {
        UpdateFlagState(flagId, state, confirmed, autoRequest);
      }
    }

    private void UpdateFlagState(int flagId, SafetyLightState state, bool confirmed, bool autoRequest) {
      // we do not want to re-set the confirmation state to unconfirmed, if the last auto-request set it to confirmed
      // we only do that when the current state is confirmed and the request is not
      if (!confirmed && _lightStates.TryGetValue(flagId, out var entry) && entry.Item1 == state && !entry.Item2) {
        return;
      }
      // no auto-change of locked state
      if (autoRequest && _lightStates.TryGetValue(flagId, out var currentEntry) && currentEntry.Item1 != SafetyLightState.None) {
        return;
      }

      // Auto requests reach here only while the flag has no entry or its state is None. Example: a
      // confirmed Yellow on flag 3 stores (Yellow, false). A later unconfirmed Yellow is dropped
      // by the first guard, while a non-auto unconfirmed Red replaces the entry with (Red, true).
      _lightStates[flagId] = (state, !confirmed);
      // Published for flagId even when it is not in the current list. The loop below then
      // republishes each listed light whose stored pair differs, so a listed light that changed
      // emits twice.
      _safetyLightStateChanged.OnNext(new SafetyLightStatus(flagId, state, !confirmed));
      foreach (var flagPoint in _safetyLights) {
        if (_lightStates.TryGetValue(flagPoint.FlagPointId, out var flagPointEntry)) {
          if (flagPoint.State != flagPointEntry.Item1 || flagPoint.StateUnconfirmed != flagPointEntry.Item2) {
            flagPoint.State = flagPointEntry.Item1;
            flagPoint.StateUnconfirmed = flagPointEntry.Item2;
            _safetyLightStateChanged.OnNext(new SafetyLightStatus(flagPoint.FlagPointId, flagPoint.State, flagPoint.StateUnconfirmed));
          }
        }
      }
    }

    private void OnSessionChanged(Session session) {
      if (session is null) {
        // Sequence is the index among the filtered points, taken before status bars are moved
        // ahead of lights, so it follows query order rather than final order.
        var all = _nhSession.QueryOver<FlagPoint>().List()
          .Where(fp => !string.IsNullOrWhiteSpace(fp.SafetyLightId))
          .Select((fp, seq) => new SafetyLight {
            FlagPointId = fp.Id,
            Name = fp.Name,
            Code = fp.Code,
            FlagPointType = fp.SafetyLightId == "eflag" ? FlagPointType.StatusBar : FlagPointType.Light,
            TimingSector = 0,
            Sequence = seq,
          })
          .ToArray();
        
        // Status bars come first, then lights, each group keeping its query order.
        UpdateFlagPoints(all.Where(x => x.FlagPointType == FlagPointType.StatusBar).Concat(all.Where(x => x.FlagPointType == FlagPointType.Light)));
        return;
      }

      // Reference comparison: the same track keeps its list and light states, while a new track
      // rebuilds the list and skips track entries with no flag point.
      if (session.Track != _currentTrack) {
        _currentTrack = session.Track;
        var flagPointsWithLights = _currentTrack.FlagPoints.Where(x => x.FlagPoint != null).Select(x => new SafetyLight {
          FlagPointId = x.FlagPoint.Id,
          Code = x.FlagPoint.Code,
          Name = x.FlagPoint.Name,
          Sequence = x.Sequence,
          FlagPointType = x.FlagPointType,
          TimingSector = x.TimingSector
        }).ToArray();

        UpdateFlagPoints(flagPointsWithLights);
      }
    }

    private void UpdateFlagPoints(IEnumerable<SafetyLight> safetyLights) {
      // Reapplies stored states to the newly built items so that states set earlier survive a
      // reload; items with no entry keep their built default.
      _safetyLights = safetyLights.Select(sl => {
        if (_lightStates.TryGetValue(sl.FlagPointId, out var entry)) {
          sl.State = entry.Item1;
          sl.StateUnconfirmed = entry.Item2;
        }
        return sl;
      }).ToArray();
      _flagPointsChanged.OnNext(_safetyLights);
    }
    
  }
}
