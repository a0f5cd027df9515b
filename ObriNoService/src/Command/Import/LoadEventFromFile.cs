/*
 * Parses an event from uploaded compressed file data through the import client and returns it
 * enriched with local data. Execute confirms the promoter exists and waits up to 60 seconds for
 * the client. It then looks up the track by exact name and loads import defaults for
 * MotorsportEvot promoters. Imported classes are linked to active race classes and to single
 * matching championships, the same way the cached-event command does it.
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
  using System.Threading.Tasks;

  public class LoadEventFromFile
    : CommandBase<LoadEventFromFileArgs, LoadEventFromFileArgs.Response, LoadEventFromFileImpl> {
    public override string Name => LoadEventFromFileArgs.Command;
  }

  public class LoadEventFromFileImpl : CommandImplBase
    <LoadEventFromFileArgs, LoadEventFromFileArgs.Response> {
    private readonly IImportClient _importClient;
    private readonly ISession _nhSession;

    public LoadEventFromFileImpl(
      ISession nhSession,
      IImportClient importClient) {
      _nhSession = nhSession;
      _importClient = importClient;
    }

    public override LoadEventFromFileArgs.Response Execute(LoadEventFromFileArgs args) {
      Promoter promoter;
      using (var tx = _nhSession.BeginTransactionEx()) {
        promoter = _nhSession.Get<Promoter>(args.PromoterId);
        if (promoter == null) {
          throw new Exception($"Promoter {args.PromoterId} not found");
        }
        tx.Commit();
      }

      var getEventTask = _importClient.LoadEventFromFile(
        promoter, args.CompressedFileData);
      var delayTask = Task.Delay(TimeSpan.FromSeconds(60));
      // The wait is capped at 60 seconds; on timeout the parse task is abandoned rather than
      // cancelled, and a TimeoutException names the file.
      Task.WaitAny(getEventTask, delayTask);
      if (!getEventTask.IsCompleted) {
        throw new TimeoutException(
          $"Timed out loading event from file {args.FileName}");
      }
      // If the client task faulted, Result throws an AggregateException wrapping the cause, and it
      // is not translated here.
      var evt = getEventTask.Result;
      // Unlike the cached-event path, the track is matched only by name; a blank name skips the
      // query and leaves track null.
      var track = string.IsNullOrWhiteSpace(evt.TrackName) 
        ? null
        : _nhSession.QueryOver<Track>()
        .Where(t => t.Name == evt.TrackName)
        .Take(1).SingleOrDefault();

      var importDefaults = promoter.EventSource == EventSource.MotorsportEvot
        ? ImportDefaultsQueries.LoadImportDefaults(_nhSession) : null;

      if (evt.ClassGroups != null) {
        foreach (ImportClassGroup @group in evt.ClassGroups) {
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
              // Exactly one listed, non-archived championship must exist before it is preselected
              // for the class.
              if (championships.Count == 1) {
                c.ChampionshipId = championships.First().Id;
              }
            }
          }
        }
      }
      return Success(new LoadEventFromFileArgs.Response {
        Event = evt.ToImportEventDetailsInfo(track, importDefaults)
      });
    }

    public override void Dispose() {
      _nhSession.Dispose();
      base.Dispose();
    }
  }
}
