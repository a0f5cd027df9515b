/*
 * Holds two commands for kart components: one edits the code and description of an existing
 * component, and the other creates a new one. Each Impl changes the entity inside a transaction
 * and keeps the component id after the commit. Only then does it send a KartComponentUpdated or
 * KartComponentAdded notification carrying that id. The paired command classes supply only the
 * registered command name, and each Impl disposes its injected session.
 */
using System;
using ObriNo.Core;
using ObriNoService.Contracts.Command.Maintenance;
using ObriNoService.Contracts.Notification.Maintenance;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model.Maintenance;
using NHibernate;

namespace ObriNoService.Command.Maintenance
{
    public class UpdateKartComponent : CommandBase<UpdateKartComponentArgs, UpdateKartComponentArgs.Response, UpdateKartComponentImpl>
    {
        public override string Name => UpdateKartComponentArgs.Command;
    }

    public class UpdateKartComponentImpl : CommandImplBase<UpdateKartComponentArgs, UpdateKartComponentArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public UpdateKartComponentImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override UpdateKartComponentArgs.Response Execute(UpdateKartComponentArgs args)
        {
            int componentId;
            using (var tx = _nhSession.BeginTransactionEx())
            {
                // An unknown id throws before the commit, leaving the component unchanged and
                // sending no notification.
                var component = _nhSession.Get<KartComponent>(args.ComponentId);
                if (component == null)
                {
                    throw new Exception($"Component {args.ComponentId} not found");
                }

                component.Code = args.Code;
                component.Description = args.Description;
                tx.Commit();
                // The id is copied to a local declared outside the block, so it is still available
                // after the transaction is disposed.
                componentId = component.Id;
            }

            // Sent after the transaction is committed, so a failed commit sends nothing.
            _messenger.Send(new KartComponentUpdated { ComponentId = componentId });
            return Success(new UpdateKartComponentArgs.Response());
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }

    public class AddKartComponent : CommandBase<AddKartComponentArgs, AddKartComponentArgs.Response, AddKartComponentImpl>
    {
        public override string Name => AddKartComponentArgs.Command;
    }

    public class AddKartComponentImpl : CommandImplBase<AddKartComponentArgs, AddKartComponentArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public AddKartComponentImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        public override AddKartComponentArgs.Response Execute(AddKartComponentArgs args)
        {
            int componentId;
            using (var tx = _nhSession.BeginTransactionEx())
            {
                var component = new KartComponent
                {
                    Code = args.Code,
                    Description = args.Description
                };
                // Save registers the new component with the session, and its Id is read only after
                // Commit, once the row has been written.
                _nhSession.Save(component);

                tx.Commit();
                componentId = component.Id;
            }

            _messenger.Send(new KartComponentAdded { ComponentId = componentId });

            // Returns the new id to the caller, the same value sent in the notification.
            return Success(new AddKartComponentArgs.Response
            {
                ComponentId = componentId
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
