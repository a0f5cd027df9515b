/*
 * Marks one competitor's confirmed result in a session so that its best lap is Ignored. Inside a
 * transaction it loads the session, recalculates results if none are confirmed, finds the result
 * by race competitor id, sets the status and commits. Unlike accepting, it adds no track record
 * and sends no notification.
 */
using System;
using System.Linq;
using ObriNoService.Contracts.Command;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;

namespace ObriNoService.Command;

public class IgnoreTrackRecord : CommandBase<IgnoreTrackRecordArgs, IgnoreTrackRecordArgs.Response, IgnoreTrackRecordImpl>
{
	public override string Name => IgnoreTrackRecordArgs.Command;
}

public class IgnoreTrackRecordImpl : CommandImplBase<IgnoreTrackRecordArgs, IgnoreTrackRecordArgs.Response>
{
	private readonly ISession _nhSession;

	public IgnoreTrackRecordImpl(ISession nhSession)
	{
		_nhSession = nhSession;
	}

	public override IgnoreTrackRecordArgs.Response Execute(IgnoreTrackRecordArgs args)
	{
		using (var tran = _nhSession.BeginTransactionEx(nameof(Execute)))
		{
			var sess = _nhSession.Get<Session>(args.SessionId);
			if (sess is null) throw new Exception($"Session {args.SessionId} not found");
			// Recalculate results to get latest result if not up to date
			if (!sess.ConfirmedResults.Any()) sess.RecalculateResult(false);
			// The lookup skips null results and results without a race competitor.
			var conf = sess.ConfirmedResults.FirstOrDefault(x => !(x is null) && !(x.RaceCompetitor is null) && x.RaceCompetitor.Id == args.RaceCompetitorId);
			// Throwing before Commit leaves the session unchanged.
			if (conf is null) throw new Exception($"No result found for RaceCompetior {args.RaceCompetitorId}");

			// Only this status changes, and the track's records are left as they are.
			conf.BestLapStatus = ResultBestLapStatus.Ignored;

			tran.Commit();
		}

		return Success(new IgnoreTrackRecordArgs.Response());
	}

	public override void Dispose()
	{
		// The command owns the writable session and disposes it with itself.
		_nhSession.Dispose();
		base.Dispose();
	}
}
