/*
 * Lists penalty schemes as info objects. Archived schemes are excluded unless IncludeArchived is
 * set. The query is built conditionally and runs once, at List. Dispose disposes the injected
 * read-only session.
 */
using System.Linq;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Notification;
using ObriNoService.Extensions;
using NHibernate.Criterion;
using RaceManagement.Core.Data;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model.Penalties;

namespace ObriNoService.Command
{
    /// <summary>
    /// Ties the command name from the args contract to GetPenaltySchemesImpl.
    /// </summary>
    public class GetPenaltySchemes : CommandBase<GetPenaltySchemesArgs, GetPenaltySchemesArgs.Response, GetPenaltySchemesImpl>
    {
        public override string Name => GetPenaltySchemesArgs.Command;
    }

    public class GetPenaltySchemesImpl : CommandImplBase<GetPenaltySchemesArgs, GetPenaltySchemesArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetPenaltySchemesImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetPenaltySchemesArgs.Response Execute(GetPenaltySchemesArgs args)
        {
            var query = _nhSession.QueryOver<PenaltyScheme>();
            // The archived filter is added only when archived schemes are not wanted. Without it,
            // the query returns every scheme.
            if (!args.IncludeArchived)
            {
                query = query.Where(ps => ps.Archived == false);
            }
            // List runs the query. An empty table gives an empty Schemes array, not an error.
            var schemes = query.List();
           var result = new GetPenaltySchemesArgs.Response
            {
                Schemes = schemes
                    .Select(ps => ps.ToPenaltySchemeInfo()).ToArray(),
            };
            return Success(result);
        }

        public override void Dispose()
        {
            // The session belongs to this instance and is released with it.
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
