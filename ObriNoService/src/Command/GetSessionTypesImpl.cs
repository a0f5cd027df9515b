/*
 * Returns every session type as id, name and code, with no filter applied. The types are read
 * through a read-only NHibernate session by querying SessionTypeBase, and the session is disposed
 * with the command.
 */
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model.SessionTypes;

namespace ObriNoService.Command
{
    public class GetSessionTypesImpl : CommandImplBase<GetSessionTypesArgs, GetSessionTypesArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetSessionTypesImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetSessionTypesArgs.Response Execute(GetSessionTypesArgs args)
        {
            // Querying the base type returns session types of each mapped subclass; List loads
            // them all before the projection runs in memory.
            var results = _nhSession.QueryOver<SessionTypeBase>()
                .List()
                .Select(st => new SessionTypeInfo() {
                    SessionTypeId = st.Id,
                    SessionTypeName = st.Name,
                    Code = st.Code
                })
                .ToArray();

            return Success(new GetSessionTypesArgs.Response
            {
                SessionTypes = results
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
