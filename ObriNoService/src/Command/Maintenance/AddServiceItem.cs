/*
 * Adds a maintenance service item. Execute builds the entity from the command arguments, saves and
 * commits it inside a transaction, then sends a ServiceItemAdded notification and returns a
 * success response, both carrying the same id. AddServiceItem only ties the command name to its
 * argument, response and implementation types. The implementation disposes the session it was
 * given when it is itself disposed.
 */
using ObriNo.Core;
using ObriNoService.Contracts.Command.Maintenance;
using ObriNoService.Contracts.Notification.Maintenance;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Maintenance;
using NHibernate;

namespace ObriNoService.Command.Maintenance
{
    public class AddServiceItem : CommandBase<AddServiceItemArgs, AddServiceItemArgs.Response, AddServiceItemImpl>
    {
        public override string Name => AddServiceItemArgs.Command;
    }

    public class AddServiceItemImpl : CommandImplBase<AddServiceItemArgs, AddServiceItemArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public AddServiceItemImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        /// <summary>
        /// Creates a service item. Its id is read after commit and is then both broadcast and
        /// returned.
        /// </summary>
        public override AddServiceItemArgs.Response Execute(AddServiceItemArgs args)
        {
            int serviceItemId;
            using (var tx = _nhSession.BeginTransactionEx())
            {
                // The interval type is cast straight from the argument to ServiceIntervalType, so
                // the argument's numeric value has to line up with the enum's values.
                var serviceItem = new ServiceItem
                {
                    Code = args.Code,
                    Description = args.Description,
                    ServiceIntervalType = (ServiceIntervalType)args.IntervalType,
                    ServiceInterval = args.Interval,
                };

                _nhSession.Save(serviceItem);
                tx.Commit();
                // The id is read only once Save and Commit have completed.
                serviceItemId = serviceItem.Id;
            }

            // This is sent only after the transaction block has ended, so if Save or Commit
            // throws, no notification goes out and no response is returned.
            _messenger.Send(new ServiceItemAdded
            {
                ServiceItemId = serviceItemId
            });

            return Success(new AddServiceItemArgs.Response
            {
                ServiceItemId = serviceItemId
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
