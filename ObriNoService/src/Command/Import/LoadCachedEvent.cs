/*
 * Builds the details of a previously cached import for display and enriches them with matching
 * local data. Execute checks that the promoter exists and has an event source, then fetches the
 * cached event from the import client. It finds a track by code or name and loads import defaults
 * only for MotorsportEvot promoters. Each imported class is linked to an active local race class
 * and, where there is only one candidate, to its championship.
 */
namespace ObriNoService.Command.Import {
  using System;
  using System.Linq;
  using ObriNo.Core.Enums;
  using ObriNoService.Contracts.Command.Import;
  using ObriNoService.Queries;
  using NHibernate;
  using RaceManagement.Core.Extensions;
  using RaceManagement.Core.Model;
  using RaceManagement.Core.Model.Championships;
  using ObriNoService.Integrations.Import;
  using ObriNoService.Extensions;

  public class LoadCachedEvent
    : CommandBase<LoadCachedEventArgs, LoadCachedEventArgs.Response, LoadCachedEventImpl> {
    public override string Name => LoadCachedEventArgs.Command;
  }

  public class LoadCachedEventImpl : CommandImplBase
    <LoadCachedEventArgs, LoadCachedEventArgs.Response> {
    private readonly IImportClient _importClient;
    private readonly ISession _nhSession;

    public LoadCachedEventImpl(
      ISession nhSession,
      IImportClient importClient) {
      _nhSession = nhSession;
      _importClient = importClient;
    }

    public override LoadCachedEventArgs.Response Execute(LoadCachedEventArgs args) {
      Promoter promoter;
      using (var tx = _nhSession.BeginTransactionEx()) {
        promoter = _nhSession.Get<Promoter>(args.PromoterId);
        if (promoter == null) {
          throw new Exception($"Promoter {args.PromoterId} not found");
        }
        tx.Commit();
      }
      if (promoter.EventSource == EventSource.None) {
        throw new Exception(
          $"EventSource not set on promoter {promoter.Id}");
      }
      // The as cast yields null both when nothing is cached under the id and when the cached
      // object is some other type, and both cases end in the not-found error.
      var evt = _importClient.GetCachedImport(
        args.ImportId) as ImportEventDetails;
      if (evt == null) {
        throw new Exception($"Import {args.ImportId} not found");
      }

      var track = TryLoadTrack(evt.TrackCode, evt.TrackName);

      var importDefaults = promoter.EventSource == EventSource.MotorsportEvot
        ? ImportDefaultsQueries.LoadImportDefaults(_nhSession) : null;

      if (evt.ClassGroups != null) {
        foreach (ImportClassGroup @group in evt.ClassGroups) {
          // Each imported class is matched by code against non-archived classes, which costs one
          // query per class plus one more per match.
          foreach (var c in @group.Classes) {
            var rc = _nhSession.QueryOver<RaceClass>()
              .Where(cls => cls.Code == c.ClassCode && cls.Archived == false)
              .Take(1).SingleOrDefault();
            if (rc != null) {
              c.ClassName = c.ClassName;
              c.RaceClass = rc;
              var championships = _nhSession.QueryOver<Championship>()
                .Where(cha => cha.RaceClass.Id == rc.Id && cha.Archived == false &&
                  cha.ShowInList)
                .List();
              // A championship is assigned only when exactly one non-archived, listed championship
              // exists for the class; zero or several leave ChampionshipId untouched.
              if (championships.Count == 1) {
                c.ChampionshipId = championships.First().Id;
              }
            }
          }
        }
      }
      return Success(new LoadCachedEventArgs.Response{
        Event = evt.ToImportEventDetailsInfo(track, importDefaults)
      });
    }

    /// <summary>
    /// Tries the track code first and falls back to the name only when the code is blank or matches
    /// nothing; Take(1) keeps duplicate matches from making SingleOrDefault throw.
    /// </summary>
    private Track TryLoadTrack(string trackCode, string trackName) {
      Track track = null;
      if (!string.IsNullOrWhiteSpace(trackCode)) {
        track = _nhSession.QueryOver<Track>()
          .Where(t => t.Code == trackCode).Take(1).SingleOrDefault();
      }
      if (track == null && !string.IsNullOrWhiteSpace(trackName)) {
        track = _nhSession.QueryOver<Track>()
          .Where(t => t.Name == trackName).Take(1).SingleOrDefault();
      }
      return track;
    }

    public override void Dispose() {
      _nhSession.Dispose();
      base.Dispose();
    }
  }
}
