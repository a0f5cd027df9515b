/*
 * Overwrites the code, description, interval type and interval of an existing service item, then
 * sends a ServiceItemUpdated notification with its id once the transaction commits.
 */
using ObriNo.Core;
using ObriNoService.Contracts.Command.Maintenance;
using ObriNoService.Contracts.Notification.Maintenance;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Maintenance;
using NHibernate;
using System;

namespace ObriNoService.Command.Maintenance
{
    public class UpdateServiceItem : CommandBase<UpdateServiceItemArgs, UpdateServiceItemArgs.Response, UpdateServiceItemImpl>
    {
        public override string Name => UpdateServiceItemArgs.Command;
    }

    public class UpdateServiceItemImpl : CommandImplBase<UpdateServiceItemArgs, UpdateServiceItemArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public UpdateServiceItemImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdateServiceItemArgs.Response Execute(UpdateServiceItemArgs args)
        {
            using (var tx = _nhSession.BeginTransactionEx())
            {
                // An unknown id throws before the commit, so nothing changes and no notification
                // is sent.
                var item = _nhSession.Get<ServiceItem>(args.ServiceItemId);
                if (item == null)
                {
                    throw new Exception($"Unable to find service item {args.ServiceItemId}");
                }

                item.Code = args.Code;
                item.Description = args.Description;
                // The numeric cast maps the contract's interval type onto the model enum by value,
                // so the two enums must share their numbering.
                item.ServiceIntervalType = (ServiceIntervalType)args.IntervalType;
                item.ServiceInterval = args.Interval;

                // Changes on the tracked entity are written by this commit, so no explicit save is
                // needed.
                tx.Commit();
            }

            _messenger.Send(new ServiceItemUpdated
            {
                ServiceItemId = args.ServiceItemId
            });

            return Success(new UpdateServiceItemArgs.Response());
        }

        public override void Dispose()
        {
            // Each Impl owns and disposes its injected session.
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
