/*
 * Accepts one competitor's confirmed best lap in a session as a new track record. Inside a single
 * transaction it loads the session, recalculates results if none are confirmed yet, adds a record
 * to the session's track from that result, marks the result Accepted and commits. After the commit
 * it sends a TrackRecordAdded message through the injected messenger.
 */
using System;
using System.Linq;
using ObriNo.Core;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace ObriNoService.Command;

public class AcceptTrackRecord : CommandBase<AcceptTrackRecordArgs, AcceptTrackRecordArgs.Response, AcceptTrackRecordImpl>
{
	public override string Name => AcceptTrackRecordArgs.Command;
}

public class AcceptTrackRecordImpl : CommandImplBase<AcceptTrackRecordArgs, AcceptTrackRecordArgs.Response>
{
	private readonly ISession _nhSession;
	private readonly IMessenger _messenger;

	public AcceptTrackRecordImpl(ISession nhSession, IMessenger messenger)
	{
		_nhSession = nhSession;
		_messenger = messenger;
	}

	public override AcceptTrackRecordArgs.Response Execute(AcceptTrackRecordArgs args)
	{
		TrackRecordInfo trackRecordInfo;
		int trackRecordId = default;
		using (var tran = _nhSession.BeginTransactionEx(nameof(Execute)))
		{
			var sess = _nhSession.Get<Session>(args.SessionId);
			if (sess is null) throw new Exception($"Session {args.SessionId} not found");
			// Recalculate results to get latest result if not up to date
			if (!sess.ConfirmedResults.Any()) sess.RecalculateResult(false);
			// The match is on race competitor id, skipping null results and results that have no
			// race competitor.
			var conf = sess.ConfirmedResults.FirstOrDefault(x => !(x is null) && !(x.RaceCompetitor is null) && x.RaceCompetitor.Id == args.RaceCompetitorId);
			// Throwing here leaves the transaction uncommitted, so no record is added and no
			// status is changed.
			if (conf is null) throw new Exception($"No result found for RaceCompetior {args.RaceCompetitorId}");

			// The record is built from the confirmed result, and that result is then flagged so it
			// is not offered again.
			var trackRecord = sess.Track.AddRecord(conf);
			conf.BestLapStatus = ResultBestLapStatus.Accepted;

			tran.Commit();
			// The DTO and id are taken after Commit, from the record that was just persisted.
			trackRecordInfo = trackRecord.ToTrackRecordInfo();
			trackRecordId = trackRecord.Id;
		}

		if (!(trackRecordInfo is null))
		{
			// Sent outside the using block, so listeners are told only once the commit has
			// succeeded; any earlier exception skips the message.
			_messenger.Send(new TrackRecordAdded()
			{
				TrackRecordId = trackRecordId,
				NewTrackRecordInfo = trackRecordInfo
			});
		}

		return Success(new AcceptTrackRecordArgs.Response());
	}

	public override void Dispose()
	{
		// The implementation owns the injected session and disposes it together with itself.
		_nhSession.Dispose();
		base.Dispose();
	}
}
