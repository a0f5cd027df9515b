/*
 * Answers the grid-types command with every stored grid type converted to an info DTO.
 * GetGridTypes links the command name to GetGridTypesImpl, which reads through a read-only session
 * and disposes that session with itself.
 */
using System.Linq;
using NHibernate.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model.Grids;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;

namespace ObriNoService.Command
{
    public class GetGridTypes : CommandBase<GetGridTypesArgs, GetGridTypesArgs.Response, GetGridTypesImpl>
    {
        public override string Name => GetGridTypesArgs.Command;
    }

    public class GetGridTypesImpl : CommandImplBase<GetGridTypesArgs, GetGridTypesArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetGridTypesImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetGridTypesArgs.Response Execute(GetGridTypesArgs args)
        {
            // List() loads every grid type row first, so the ToGridTypeInfo mapping runs in memory
            // and only when ToArray enumerates it.
            var gridTypes = _nhSession.QueryOver<GridTypeBase>()
                .List()
                .Select(tb => tb.ToGridTypeInfo());

            return Success(new GetGridTypesArgs.Response
            {
                GridTypes = gridTypes.ToArray()
            });
        }


        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
