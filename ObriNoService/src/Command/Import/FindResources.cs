/*
 * Fetches the list of importable resources for a promoter from the external import client and
 * marks which ones the promoter already has selected. Execute finds the promoter inside a short
 * transaction, either by explicit id or from the single default promoter. It then calls the import
 * client with a 30-second cap and projects the results into ResourceInfo entries. Web
 * name-resolution failures are rethrown with a connectivity message, and other faults propagate
 * unchanged.
 */
namespace ObriNoService.Command.Import {
  using System;
  using System.Linq;
  using ObriNo.Core.Enums;
  using ObriNoService.Contracts.Command.Import;
  using NHibernate;
  using RaceManagement.Core.Extensions;
  using RaceManagement.Core.Model;
  using ObriNoService.Integrations.Import;
  using System.Threading.Tasks;

  public class FindResources
    : CommandBase<FindResourcesArgs, FindResourcesArgs.Response, FindResourcesImpl> {
    public override string Name => FindResourcesArgs.Command;
  }

  public class FindResourcesImpl : CommandImplBase
    <FindResourcesArgs, FindResourcesArgs.Response> {
    private readonly ISession _nhSession;
    private readonly IImportClient _importClient;

    public FindResourcesImpl(
      ISession nhSession,
      IImportClient importClient) {
      _nhSession = nhSession;
      _importClient = importClient;
    }

    public override FindResourcesArgs.Response Execute(FindResourcesArgs args) {
      Promoter promoter;
      using (var tx = _nhSession.BeginTransactionEx()) {
        // A positive id selects that promoter, while zero or negative falls back to the promoter
        // flagged as default; SingleOrDefault throws if more than one promoter is flagged.
        if (args.PromoterId > 0) {
          promoter = _nhSession.Get<Promoter>(args.PromoterId);
          if (promoter == null) {
            throw new Exception($"Promoter {args.PromoterId} not found");
          }
        } else {
          promoter = _nhSession.Query<Promoter>()
            .SingleOrDefault(p => p.IsDefaultPromoter);
          if (promoter == null) {
            throw new Exception(
              $"No default promoter found.  Please check configuration");
          }
        }
        tx.Commit();
      }

      if (promoter.EventSource == EventSource.None) {
        throw new Exception(
          $"EventSource not set on promoter {promoter.Id}");
      }

      var getEventsTask = _importClient.FindResources(promoter);
      var delayTask = Task.Delay(TimeSpan.FromSeconds(30));
      // WaitAny returns when the import call finishes or 30 seconds pass, whichever comes first;
      // no cancellation is passed, so after a timeout the import task is simply abandoned.
      Task.WaitAny(getEventsTask, delayTask);
      if (!getEventsTask.IsCompleted) {
        throw new TimeoutException(
          $"Timed out getting events from event source {promoter.EventSource}");
      }

      try {
        var res = getEventsTask.Result;
        // A null ImportResources list counts as empty, so every resource then comes back with
        // Selected false.
        var selectedResources = promoter.ImportResources ?? new System.Collections.Generic.List<string>();
        return Success(new FindResourcesArgs.Response {
          Resources = res.Select(r => new Contracts.Dto.Import.ResourceInfo {
            Id = r.Id, Name = r.Name, Selected = selectedResources.Contains(r.Id)
          }).ToArray()
        });        
      } catch (AggregateException e) {
        // Result wraps a faulted task's exception in an AggregateException; only a WebException
        // from DNS or proxy name lookup is translated, and anything else is rethrown as is.
        var webEx = e.InnerException as System.Net.WebException;
        if (webEx != null) {
          if (webEx.Status == System.Net.WebExceptionStatus.NameResolutionFailure ||
              webEx.Status == System.Net.WebExceptionStatus.ProxyNameResolutionFailure) {
            throw new Exception(
              "Unable to connect to to internet - please check your internet " +
              "connection and re-try", e);
          }
        }
        throw;
      }

    }

    public override void Dispose() {
      _nhSession.Dispose();
      base.Dispose();
    }
  }
}
