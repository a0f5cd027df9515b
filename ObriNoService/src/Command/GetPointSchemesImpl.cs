/*
 * Lists points schemes as id and name pairs through a read-only NHibernate session. Deleted
 * schemes are hidden unless archived ones are requested, and disposing the command also disposes
 * the session.
 */
using System.Linq;
using ObriNo.Core.Extensions;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class GetPointSchemesImpl : CommandImplBase<GetPointSchemesArgs, GetPointSchemesArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetPointSchemesImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetPointSchemesArgs.Response Execute(GetPointSchemesArgs args)
        {
            // Querying the base type lets NHibernate return schemes of each mapped subclass in one
            // list.
            var pointsSchemeQuery = _nhSession.QueryOver<PointsSchemeBase>();
            // ShowArchived is the only switch here; when it is true, deleted schemes are listed
            // along with the rest.
            if (!args.ShowArchived) {
                pointsSchemeQuery = pointsSchemeQuery.Where(x => x.Deleted == false);
            }

            // List runs the query at once, so the projection to PointSchemeInfo happens in memory
            // on loaded entities.
            var results = pointsSchemeQuery.List()
                .Select(st => new PointSchemeInfo() {
                    PointSchemeId = st.Id,
                    PointSchemeName = st.Name,
                })
                .ToArray();


            return Success(new GetPointSchemesArgs.Response
            {
                PointSchemes = results
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
