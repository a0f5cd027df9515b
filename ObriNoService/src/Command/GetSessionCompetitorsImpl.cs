/*
 * Answers a request for a session's starting grid. It loads the session by id through a read-only
 * NHibernate session and copies its name, grid settings and number display mode into the response.
 * It converts the grid competitors to competitor infos using the event's number display mode and
 * competitor type. The command owns the read-only session and disposes it along with itself.
 */
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using Castle.Windsor;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Proxy;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;

namespace ObriNoService.Command {
    public class GetSessionCompetitorsImpl : CommandImplBase<GetSessionCompetitorsArgs, GetSessionCompetitorsArgs.Response> {
        private readonly IReadOnlySession _nhSession;

        public GetSessionCompetitorsImpl(IReadOnlySession nhSession) {
            _nhSession = nhSession;
        }

        /// <summary>
        /// The session's grid as the clients show it, numbered the event's way; an unknown session
        /// id fails the command.
        /// </summary>
        public override GetSessionCompetitorsArgs.Response Execute(GetSessionCompetitorsArgs args) {
            // Get returns null for an id with no row, which the check below turns into an
            // exception.
            var session = _nhSession.Get<Session>(args.SessionId);
            if (session == null) {
                throw new System.ArgumentException($"Session {args.SessionId} not found");
            }

            // GridType stays null when the session has no track. Every other value is read from
            // the session or its event, so the event must be loaded.
            return Success(new GetSessionCompetitorsArgs.Response {
                SessionName = session.Name,
                GridType = session.Track?.GridType,
                SplitGridByClass = session.SplitGridByClass,
                NumberDisplayMode = session.Event.NumberDisplayMode,
                SessionCompetitors = session.GridCompetitors
                    .ToCompetitorInfos(session.Event.NumberDisplayMode, true, session.Event.CompetitorType).ToArray()
            });
        }

        /// <summary>
        /// The read-only session is disposed before the base cleanup, so the command must not be
        /// executed again after disposal.
        /// </summary>
        public override void Dispose() {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
