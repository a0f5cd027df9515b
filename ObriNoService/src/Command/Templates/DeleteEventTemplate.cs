/*
 * Deletes a stored event template inside a session transaction, then sends a deletion notice. The
 * outer class only names the command and ties the argument and response types to the
 * implementation class. That class holds the session and messenger passed to its constructor.
 * Execute looks the template up, deletes it, commits, sends the notice and returns an empty
 * success response.
 */
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command.Templates;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using System;

namespace ObriNoService.Command.Templates
{

    public class DeleteEventTemplate : CommandBase<DeleteEventTemplateArgs, DeleteEventTemplateArgs.Response, DeleteEventTemplateImpl>
    {
        public override string Name => DeleteEventTemplateArgs.Command;
    }

    public class DeleteEventTemplateImpl : CommandImplBase<DeleteEventTemplateArgs, DeleteEventTemplateArgs.Response>
    {
        private readonly ISession _nhSession;
        private readonly IMessenger _messenger;

        public DeleteEventTemplateImpl(ISession nhSession, IMessenger messenger)
        {
            _nhSession = nhSession;
            _messenger = messenger;
        }

        /// <summary>
        /// Deletes one event template by id. Throws if the template is not found.
        /// </summary>
        public override DeleteEventTemplateArgs.Response Execute(DeleteEventTemplateArgs args)
        {
            using (var trn = _nhSession.BeginTransactionEx())
            {
                EventTemplate item = _nhSession.Get<EventTemplate>(args.TemplateId);
                // A missing id throws before any delete, so nothing is committed and no notice is
                // sent.
                if (item == null)
                {
                    throw new Exception($"Event Template {args.TemplateId} not found");
                }
                _nhSession.Delete(item);
                trn.Commit();
                // The notification is sent after the commit but still inside the using block. If
                // sending throws, the delete has already been committed.
                _messenger.Send(new EventTemplateDeleted() { EventTemplateId = args.TemplateId });
                return Success(new DeleteEventTemplateArgs.Response());
            }
        }

        /// <summary>
        /// Disposes the session the constructor received, so Execute must not run on this instance
        /// after it is disposed.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
