/*
 * Deletes a track record by id in one transaction and announces the deletion. Execute loads the
 * record and throws if it does not exist, so nothing is deleted or sent. Otherwise it deletes and
 * commits, then sends TrackRecordDeleted with the id and returns an empty response.
 */
using System;
using ObriNo.Core;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using RaceManagement.Core.Extensions;
using NHibernate;
using RaceManagement.Core.Data;
using RaceManagement.Core.Model;
using Renci.SshNet.Security;

namespace ObriNoService.Command
{
	public class DeleteTrackRecord : CommandBase<DeleteTrackRecordArgs, DeleteTrackRecordArgs.Response, DeleteTrackRecordImpl>
	{
		public override string Name
		{
			get { return DeleteTrackRecordArgs.Command; }
		}
	}

	public class DeleteTrackRecordImpl : CommandImplBase<DeleteTrackRecordArgs, DeleteTrackRecordArgs.Response>
	{
		private readonly ISession _nhSession;
		private readonly IMessenger _messenger;
		
		public DeleteTrackRecordImpl(ISession nhSession, IMessenger messenger)
		{
			_nhSession = nhSession;
			_messenger = messenger;
		}

		#region overrides of CommandImpleBase<DeleteTrackRecordArgs,DeleteTrackRecordArgs.Response>

		public override DeleteTrackRecordArgs.Response Execute(DeleteTrackRecordArgs args)
		{
			// This id is only announced after the delete has been committed.
			var deletedId = 0;
			
			using (var tx = _nhSession.BeginTransactionEx())
			{
				// Session.Get gives null for an unknown id. The throw then leaves the transaction
				// uncommitted, and no notification is sent.
				var trackRecord = _nhSession.Get<TrackRecord>(args.TrackRecordId);
				if(trackRecord == null)
					throw new Exception("TrackRecord " + args.TrackRecordId + " not found");
				_nhSession.Delete(trackRecord);
				tx.Commit();
				// The id is read from the entity after it has been deleted and committed.
				deletedId = trackRecord.Id;
			}
			
			_messenger.Send(new TrackRecordDeleted
			{
				TrackRecordId = deletedId,
			});
			
			// The response carries no data. Success alone means the record was removed.
			return Success(new DeleteTrackRecordArgs.Response());
		}

		public override void Dispose()
		{
			_nhSession.Dispose();
			base.Dispose();
		}
		#endregion
	}
}
