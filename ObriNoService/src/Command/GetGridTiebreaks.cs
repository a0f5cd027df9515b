/*
 * Returns every grid tiebreak stored in the database, converted to info records, for the command
 * named by GetGridTiebreaksArgs.Command. GetGridTiebreaks binds that name to GetGridTiebreaksImpl,
 * which runs the query through a read-only session it disposes.
 */
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using RaceManagement.Core.Model.Tiebreaks;

namespace ObriNoService.Command
{
    public class GetGridTiebreaks : CommandBase<GetGridTiebreaksArgs, GetGridTiebreaksArgs.Response, GetGridTiebreaksImpl>
    {
        public override string Name => GetGridTiebreaksArgs.Command;
    }

    public class GetGridTiebreaksImpl
        : CommandImplBase<GetGridTiebreaksArgs, GetGridTiebreaksArgs.Response>
    {
        private readonly RaceManagement.Core.Data.NHibernate.IReadOnlySession _nhSession;

        public GetGridTiebreaksImpl(RaceManagement.Core.Data.NHibernate.IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetGridTiebreaksArgs.Response Execute(GetGridTiebreaksArgs args)
        {
            // The query has no filter or ordering, so the response holds all stored tiebreaks in
            // whatever order the database returns them. List runs the query before the in-memory
            // conversion.
            var gridTiebreaks = _nhSession.QueryOver<GridTiebreakBase>()
                .List()
                .Select(tb => tb.ToGridTiebreakInfo())
                .ToArray();

            return Success(new GetGridTiebreaksArgs.Response
            {
                GridTiebreaks = gridTiebreaks
            });
        }
        
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
