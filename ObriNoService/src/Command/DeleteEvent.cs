/*
 * Soft-deletes an event. In one transaction it loads the event, refuses when any of its sessions
 * has left NotStarted, sets IsDeleted and commits. It then sends one EventDeleted message for each
 * of two message contracts. Every failed check throws before Commit, so no message is sent for a
 * rejected delete.
 */
using System;
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using NHibernate.Linq;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Messages;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
	public class DeleteEvent : CommandBase<DeleteEventArgs, DeleteEventArgs.Response, DeleteEventImpl>
	{
		public override string Name => DeleteEventArgs.Command;
	}

	public class DeleteEventImpl : CommandImplBase<DeleteEventArgs, DeleteEventArgs.Response>
	{
		private readonly NHibernate.ISession _nhSession;
		private readonly ObriNo.Core.IMessenger _messenger;

		public DeleteEventImpl(NHibernate.ISession nhSession, ObriNo.Core.IMessenger messenger)
		{
			_nhSession = nhSession;
			_messenger = messenger;
		}
    
		public override DeleteEventArgs.Response Execute(DeleteEventArgs args)
		{
			using (var tx = _nhSession.BeginTransactionEx())
			{
				var e = _nhSession.Get<Event>(args.EventId);
				if (e == null)
				{
					throw new Exception($"Event {args.EventId} not found");
				}

				// Any session of the event that is not NotStarted blocks the delete, so an event with
				// no sessions can always be deleted.
				if (_nhSession.Query<Session>().Where(s => s.Event.Id == args.EventId && s.Status != RaceStatus.NotStarted).ToList().Any())
				{
					throw new Exception($"Cannot delete Event {args.EventId} as it has run sessions");
				}

				// The event row stays in the database; only this flag marks it deleted.
				e.IsDeleted = true;
				tx.Commit();
			}
			// Both notifications go out after the transaction block ends, so listeners only hear
			// of a committed delete.
			_messenger.Send(new ObriNoService.Contracts.Notification.EventDeleted { EventId = args.EventId });
			_messenger.Send(new RaceManagement.Core.Messages.EventDeleted { EventId = args.EventId });
			return Success(new DeleteEventArgs.Response());
		}

		public override void Dispose()
		{
			// The injected NHibernate session is disposed with this instance, so each command
			// instance needs its own session.
			_nhSession.Dispose();
			base.Dispose();
		}
	}
}
