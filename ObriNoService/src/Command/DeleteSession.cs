/*
 * Deletes a session that has never been run. In one transaction it checks that the event and
 * session exist, that the session is NotStarted and that it has no passings. It then unlinks the
 * session as a qualifying session from the event's sessions and from merges that include the
 * event, removes it from the event, deletes it and commits. SessionDeleted is sent only after that
 * commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Notification;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
	public class DeleteSession : CommandBase<DeleteSessionArgs, DeleteSessionArgs.Response, DeleteSessionImpl>
	{
		public override string Name => DeleteSessionArgs.Command;
	}

	public class DeleteSessionImpl : CommandImplBase<DeleteSessionArgs, DeleteSessionArgs.Response>
	{
		private readonly NHibernate.ISession _nhSession;
		private readonly ObriNo.Core.IMessenger _messenger;

		public DeleteSessionImpl(NHibernate.ISession nhSession, ObriNo.Core.IMessenger messenger)
		{
			_nhSession = nhSession;
			_messenger = messenger;
		}
    
		public override DeleteSessionArgs.Response Execute(DeleteSessionArgs args)
		{
			// Declared outside the transaction block so the values read inside it can be used for
			// the notification afterwards.
			Session ses;
			Event mergeEvent;
			int eventId;
			using (var tx = _nhSession.BeginTransactionEx())
			{
				var e = _nhSession.Get<Event>(args.EventId);
				if (e == null)
				{
					throw new Exception($"Event {args.EventId} not found");
				}

				ses = _nhSession.Get<Session>(args.SessionId);
				if (ses == null)
				{
					throw new Exception($"Session {args.SessionId} not found");
				}
				// The notification carries the session's own event id, read while the entity is
				// loaded.
				eventId = ses.Event.Id;

				if (ses.Status != RaceStatus.NotStarted)
				{
					throw new Exception("Cannot delete a session that has been run");
				}

				// Take(1) limits this existence check to fetching at most one passing.
				if (_nhSession.QueryOver<Passing>().Where(p => p.Session.Id == ses.Id).Take(1).List().Any())
				{
					throw new Exception("Cannot delete a session that has passings");
				}

				// Other sessions may name this one as a qualifying session, so those links are
				// dropped before the entity is deleted.
				foreach (Session session in e.Sessions)
				{
					session.RemoveQualifyingSession(ses);
				}

				mergeEvent = null;
				// mergeEvent is only a join alias: the Where clause keeps merges whose Events
				// collection contains the requested event.
				foreach (var merge in _nhSession.QueryOver<Merge>().JoinAlias(m => m.Events, () => mergeEvent).Where(() => mergeEvent.Id == args.EventId).List<Merge>())
				{
					merge.RemoveQualifyingSession(ses);
				}
				// The session is taken out of the event's collection before Delete, so the event
				// no longer holds it when the delete is committed.
				e.RemoveSession(ses);

				_nhSession.Delete(ses);
				tx.Commit();
			}

			_messenger.Send(new SessionDeleted { EventId = eventId, SessionId = args.SessionId });
			return Success(new DeleteSessionArgs.Response());
		}

		public override void Dispose()
		{
			_nhSession.Dispose();
			base.Dispose();
		}
	}
}
