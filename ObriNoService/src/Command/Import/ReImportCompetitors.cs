/*
 * Asks the import listener to refresh the competitors of an event that was originally imported.
 * Execute checks inside a transaction that the event exists, has a booking event id and belongs to
 * a promoter with an event source. It then passes the booking id and local event id to the
 * listener.
 */
namespace ObriNoService.Command.Import {
  using System;
  using System.Threading.Tasks;
  using ObriNo.Core.Enums;
  using ObriNo.Core.Extensions;
  using ObriNoService.Contracts.Command.Import;
  using NHibernate;
  using RaceManagement.Core.Extensions;
  using RaceManagement.Core.Model;
  using ObriNoService.Integrations.Import;

  public class ReImportCompetitors
    : CommandBase<ReImportCompetitorsArgs, ReImportCompetitorsArgs.Response,
      ReImportCompetitorsImpl> {
    public override string Name => ReImportCompetitorsArgs.Command;
  }

  public class ReImportCompetitorsImpl
    : CommandImplBase<ReImportCompetitorsArgs, ReImportCompetitorsArgs.Response> {
    private readonly IImportClientListener _importClientListener;

    private readonly ISession _nhSession;

    public ReImportCompetitorsImpl(
      ISession nhSession,
      IImportClientListener importClientListener) {
      _nhSession = nhSession;
      _importClientListener = importClientListener;
    }

    public override ReImportCompetitorsArgs.Response Execute(
      ReImportCompetitorsArgs args) {
      Event evt;
      Promoter promoter;
      using (var tx = _nhSession.BeginTransactionEx()) {
        evt = _nhSession.Get<Event>(args.EventId);
        if (evt == null) {
          throw new Exception($"Event {args.EventId} not found");
        }
        // An event with a blank BookingEventId is treated as not imported and is rejected.
        if (string.IsNullOrWhiteSpace(evt.BookingEventId)) {
          throw new Exception($"Event {args.EventId} was not imported");
        }

        promoter = evt.Promoter;
        if (promoter.EventSource == EventSource.None) {
          throw new Exception(
            $"EventSource not set on promoter {promoter.Id}");
        }
        tx.Commit();
      }
      var task = _importClientListener.OnEventCompetitorsChanged(
        promoter, evt.BookingEventId, evt.Id);
      // Blocks for at most two minutes; the response is success whether the refresh finished,
      // failed or is still running.
      Task.WaitAny(task, Task.Delay(2.Minutes()));
      return Success(new ReImportCompetitorsArgs.Response());
    }

    public override void Dispose() {
      _nhSession.Dispose();
      base.Dispose();
    }
  }
}
