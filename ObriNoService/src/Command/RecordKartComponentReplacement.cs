/*
 * Logs a component replacement on a kart and notifies listeners.
 * RecordKartComponentReplacementImpl checks that both the kart and the component exist, then saves
 * a log entry stamped with the current UTC time and the person named. It commits, and only then
 * sends KartComponentChanged with the two ids.
 */
using System;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using NHibernate;
using ObriNoService.Contracts.Notification;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Command
{
  public class RecordKartComponentReplacement : CommandBase<RecordKartComponentReplacementArgs, RecordKartComponentReplacementArgs.Response, RecordKartComponentReplacementImpl>
  {
    public override string Name => RecordKartComponentReplacementArgs.Command;

    public RecordKartComponentReplacement()
    {
    }
  }

  public class RecordKartComponentReplacementImpl : CommandImplBase<RecordKartComponentReplacementArgs, RecordKartComponentReplacementArgs.Response>
  {
    private readonly ISession _nhSession;

    private readonly IMessenger _messenger;

    public RecordKartComponentReplacementImpl(ISession nhSession, IMessenger messenger)
    {
      _nhSession = nhSession;
      _messenger = messenger;
    }

    public override RecordKartComponentReplacementArgs.Response Execute(RecordKartComponentReplacementArgs args)
    {
      using (var tx = _nhSession.BeginTransactionEx())
      {
        var kart = _nhSession.Get<Kart>(args.KartId);
        // A missing kart or component throws before anything is saved, so no log entry is written
        // for an unknown id.
        if (kart == null)
        {
          throw new Exception($"Kart {args.KartId} not found");
        }

        var component = _nhSession.Get<KartComponent>(args.KartComponentId);
        if (component == null)
        {
          throw new Exception($"KartComponent {args.KartComponentId} not found");
        }

        var lastChanged = DateTime.UtcNow;

        _nhSession.Save(new KartComponentLog
        {
          Kart = kart,
          Component = component,
          LastChanged = lastChanged,
          ChangedBy = args.ChangedBy
        });

        tx.Commit();
      }

      // Sent after the transaction block, so listeners hear of the change only once the log entry
      // is committed; a failed commit throws first and no message goes out.
      _messenger.Send(new KartComponentChanged
      {
        KartId = args.KartId,
        KartComponentId = args.KartComponentId
      });

      return Success(new RecordKartComponentReplacementArgs.Response());
    }

    /// <summary>
    /// The writable session is disposed along with the implementation.
    /// </summary>
    public override void Dispose()
    {
      _nhSession.Dispose();
      base.Dispose();
    }
  }
}
