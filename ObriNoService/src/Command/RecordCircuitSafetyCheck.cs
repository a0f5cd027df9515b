/*
 * Records a circuit safety check with the current UTC time and the person who checked, then
 * announces that checks are complete. The record is saved and committed in a transaction before
 * the message is sent, and both use the same timestamp, so listeners see the stored check date.
 */
using System;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Command
{
  public class RecordCircuitSafetyCheck : CommandBase<RecordCircuitSafetyCheckArgs, RecordCircuitSafetyCheckArgs.Response, RecordCircuitSafetyCheckImpl>
  {
    public override string Name => RecordCircuitSafetyCheckArgs.Command;

    public RecordCircuitSafetyCheck()
    {
    }
  }

  public class RecordCircuitSafetyCheckImpl : CommandImplBase<RecordCircuitSafetyCheckArgs, RecordCircuitSafetyCheckArgs.Response>
  {
    private readonly ISession _nhSession;

    private readonly IMessenger _messenger;

    public RecordCircuitSafetyCheckImpl(ISession nhSession, IMessenger messenger)
    {
      _nhSession = nhSession;
      _messenger = messenger;
    }

    public override RecordCircuitSafetyCheckArgs.Response Execute(RecordCircuitSafetyCheckArgs args)
    {
      // Taken once so the saved record and the message carry the identical time.
      var whenChecked = DateTime.UtcNow;

      using (var tx = _nhSession.BeginTransactionEx())
      {
        _nhSession.Save(new CircuitSafetyCheck
        {
          WhenChecked = whenChecked,
          CheckedBy = args.CheckedBy
        });

        tx.Commit();
      }

      _messenger.Send(new CircuitSafetyChecksComplete
      {
        LastCheckDate = whenChecked
      });

      return Success(new RecordCircuitSafetyCheckArgs.Response());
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
