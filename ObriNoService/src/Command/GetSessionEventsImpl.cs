/*
 * Lists the recorded events of a single session, filtered by session id and mapped to
 * SessionEventInfo DTOs, through a read-only session that the command disposes.
 */
using System.Linq;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command;

public class GetSessionEvents : CommandBase<GetSessionEventsArgs, GetSessionEventsArgs.Response, GetSessionEventsImpl>
{
	public override string Name => GetSessionEventsArgs.Command;
}

public class GetSessionEventsImpl : CommandImplBase<GetSessionEventsArgs, GetSessionEventsArgs.Response>
{
	private readonly IReadOnlySession _nhSession;

	public GetSessionEventsImpl(IReadOnlySession nhSession)
	{
		_nhSession = nhSession;
	}

	public override GetSessionEventsArgs.Response Execute(GetSessionEventsArgs args)
	{
		// Future defers the query until it is enumerated, and ToArray forces it here, before
		// Dispose closes the session. An unknown session id yields an empty array rather than an
		// error.
		var sessionEvents = _nhSession.QueryOver<SessionEvent>().Where(e => e.Session.Id == args.SessionId).Future()
			.Select(e => e.ToSessionEventInfo()).ToArray();

		return Success(new GetSessionEventsArgs.Response
		{
			SessionEvents = sessionEvents
		});
	}

	public override void Dispose()
	{
		_nhSession.Dispose();
		base.Dispose();
	}
}
