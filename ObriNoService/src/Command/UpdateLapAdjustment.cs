/*
 * Sets the lap adjustment of one race competitor. The change is committed in its own transaction,
 * and a RaceCompetitorLapAdjustmentChanged message is sent afterwards with the new value.
 * UpdateLapAdjustment binds the command name to this implementation.
 */
using ObriNo.Core;
using ObriNo.Core.Data;
using System;
using ObriNoService.Contracts.Command;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class UpdateLapAdjustment : CommandBase<UpdateLapAdjustmentArgs, UpdateLapAdjustmentArgs.Response, UpdateLapAdjustmentImpl>
    {
        /// <summary>
        /// The command name is taken from the args contract, so callers and this command use the
        /// same string.
        /// </summary>
        public override string Name => UpdateLapAdjustmentArgs.Command;
    }

    public class UpdateLapAdjustmentImpl : CommandImplBase<UpdateLapAdjustmentArgs, UpdateLapAdjustmentArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public UpdateLapAdjustmentImpl(ISession nhSession, IMessenger messenger)
        {
            this._nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdateLapAdjustmentArgs.Response Execute(UpdateLapAdjustmentArgs args)
        {
            using (ITransaction transaction = this._nhSession.BeginTransactionEx())
            {
                // Get returns null for an unknown id, and the check turns that into an exception
                // before any change.
                RaceCompetitor rc = this._nhSession.Get<RaceCompetitor>(args.RaceCompetitorId);
                if (rc == null)
                {
                    throw new Exception($"RaceCompetitor {args.RaceCompetitorId} not found");
                }

                // The value is stored as given. This code applies no range or sign check.
                rc.LapAdjustment = args.LapAdjustment;

                transaction.Commit();

                // The message is sent after Commit but before the transaction is disposed, so it
                // only goes out when the save succeeded.
                _messenger.Send(new RaceCompetitorLapAdjustmentChanged(rc.Id, args.LapAdjustment));
            }

            return this.Success(new UpdateLapAdjustmentArgs.Response());
        }

        public override void Dispose()
        {
            this._nhSession.Dispose();
        }
    }
}
