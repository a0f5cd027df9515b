/*
 * Loads one timing session and its competitors from the timing service and publishes them through
 * BehaviorSubjects, whose Value always holds the latest item. InitializeForSession publishes the
 * session before loading competitors, because competitor mapping reads UseTransponderMap and
 * ShowKarts, which depend on the current session. Competitors become SessionCompetitorModel
 * entries keyed by RaceCompetitorId, each flagged when its transponder or number is shared with
 * another competitor. Load failures are logged rather than thrown. Dispose releases the
 * subscriptions, the service client and the subjects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using ObriNo.Core.Extensions;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;
using ObriNo.UI.Modules.Timing;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using Caliburn.Micro;

namespace ObriNo.UI.CommonViews.TimingScreens;

public class TimingSessionData : IDisposable
{
   private readonly ILogger _logger;
   private readonly ITimingServiceClient _timingServiceClient;
   private readonly ITimingSettings _timingSettings;
   private bool _initialized;

   private readonly List<IDisposable> _subscriptions = new();
   /// <summary>
   /// Starts as null, meaning no session is loaded; UseTransponderMap treats a null session as
   /// allowing the map.
   /// </summary>
   private readonly BehaviorSubject<SessionInfo?> _sessionInfo = new(null);
   /// <summary>
   /// The kart, transponder and competitor subjects start empty rather than null, so ShowKarts and
   /// lookups work before anything loads.
   /// </summary>
   private readonly BehaviorSubject<IEnumerable<KartViewModel>> _karts = new(Enumerable.Empty<KartViewModel>());
   private readonly BehaviorSubject<IEnumerable<MappedTransponderViewModel>> _transponderMap = new(Enumerable.Empty<MappedTransponderViewModel>());
   private readonly BehaviorSubject<IReadOnlyDictionary<int, SessionCompetitorModel>> _competitorMap = new(new Dictionary<int, SessionCompetitorModel>());

   public SystemMode SystemMode => _timingSettings.Mode;
   public TimingSessionData(ITimingServiceClient timingServiceClient, ITimingSettings timingSettings, ILogger logger)
   {
      _timingServiceClient = timingServiceClient;
      _timingSettings = timingSettings;
      _logger = logger;
   }

   public bool UseTransponderMap
   {
      get
      {
         var session = _sessionInfo.Value;
         // For example, with the setting on and no session loaded this is true. With the setting
         // off it is false whatever the session says.
         return _timingSettings.ShowTransponderMap && (session is null || session.UseTransponderMap);
      }
   }

   /// <summary>
   /// Karts show when any kart exists, or when transponder map entries exist and the map is in use.
   /// </summary>
   public bool ShowKarts => _karts.Value.Any() || (_transponderMap.Value.Any() && UseTransponderMap);

   public async Task InitializeForSession(int sessionId)
   {
      if (!_initialized)
      {
         _initialized = true;
      }

      #region Load Session

      // A failed load publishes null, replacing any earlier session rather than keeping it.
      _sessionInfo.OnNext(await LoadSession(sessionId));

      #endregion

      await LoadCompetitors(sessionId);
   }

   /// <summary>
   /// Both an unsuccessful response and an exception are logged and turned into null.
   /// </summary>
   private async Task<SessionInfo?> LoadSession(int sessionId)
   {
      try
      {
         var response = await _timingServiceClient.GetSession(sessionId);

         if (response.Success)
         {
            return response.Session;
         }

         _logger.Error($"Error loading session {sessionId}: {response.Error}");
      }
      catch (Exception ex)
      {
         _logger.Error($"Error initializing for session {sessionId}", ex);
      }

      return null;
   }

   private async Task LoadCompetitors(int sessionId)
   {
      try
      {
         var loadCompetitors = await _timingServiceClient.GetSessionCompetitors(sessionId);

         if (loadCompetitors.Success)
         {
            // Transponder numbers of 0 or below count as unset and are never flagged. For example,
            // two competitors on transponder 1234 both get flagged.
            var duplicateTransponders = loadCompetitors.SessionCompetitors
               .GroupBy(x => x.TransponderNumber)
               .Where(x => x.Key > 0 && x.Count() > 1)
               .Select(x => x.Key)
               .Distinct()
               .ToList();

            // Competitors with a negative EventCompetitorId or number "??" are left out, and blank
            // numbers are never flagged.
            var duplicateNumbers = loadCompetitors.SessionCompetitors
               .Where(c => c.EventCompetitorId >= 0 && c.Number != "??")
               .GroupBy(x => x.Number)
               .Where(x => !string.IsNullOrWhiteSpace(x.Key) && x.Count() > 1)
               .Select(x => x.Key)
               .Distinct()
               .ToList();

            // Grouping by RaceCompetitorId and taking the first of each group keeps one model per
            // id, so repeated ids do not make ToDictionary throw. An unsuccessful response leaves
            // the previous map in place.
            _competitorMap.OnNext(loadCompetitors.SessionCompetitors
               .Select(c => c.MapSessionCompetitorModel(
                  new SessionCompetitorModel(), SystemMode, UseTransponderMap, ShowKarts,
                  duplicateTransponders.Contains(c.TransponderNumber),
                  duplicateNumbers.Contains(c.Number)))
               .ToLookup(x => x.RaceCompetitorId, x => x)
               .Where(x => x.Any())
               .ToDictionary(x => x.Key, x => x.FirstOrDefault()!)
               as IReadOnlyDictionary<int, SessionCompetitorModel>);
         }
      }
      catch (Exception ex)
      {
         _logger.Error($"Error loading competitors for session {sessionId}", ex);
      }
   }

   /// <summary>
   /// Clearing the list after disposing means a second Dispose call does not dispose the same
   /// subscriptions again.
   /// </summary>
   public void Dispose()
   {
      _subscriptions.ForEach(d => d.Dispose());
      _subscriptions.Clear();
      _timingServiceClient.SafeDispose();
      _sessionInfo.SafeDispose();
      _karts.SafeDispose();
      _transponderMap.SafeDispose();
      _competitorMap.SafeDispose();
   }
}

/// <summary>
/// A property bag filled by MapSessionCompetitorModel; its auto-properties raise no change
/// notifications themselves.
/// </summary>
public class SessionCompetitorModel : NotifyObject
{
   //SessionCompetitor Properties
   public string Status { get; set; }
   public int RaceCompetitorId { get; set; }
   public int EventCompetitorId { get; set; }
   public int Position { get; set; }
   public int GridPosition { get; set; }
   public string? CompetitorName { get; set; }
   public string? CompetitorNumber { get; set; }
   public string? ClassCode { get; set; }
   public string? SubClass { get; set; }
   public bool IsUnassigned { get; set; }
   public bool IsKartCompetitor { get; set; }
   public string? Message { get; set; }
   public IObservableCollection<AllocatedKartViewModel> Karts { get; set; }
   public int TransponderNumber { get; set; }
   public string? KartNumber { get; set; }
   public TyreTypeInfo? TyreType { get; set; }
   public bool IsAdjusted { get; set; }
   public bool Seen { get; set; }
   public short? NumberOfLaps { get; set; }
   //EventCompetitor Properties
   public string? NumberFgColour { get; set; }
   public string? NumberBgColour { get; set; }
   public string? GridAlignment { get; set; }
   public string? Novice { get; set; }
   public string? Qualification { get; set; }
}
