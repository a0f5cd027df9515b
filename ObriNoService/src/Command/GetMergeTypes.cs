/*
 * Lists every merge type as id and name pairs. GetMergeTypes supplies the command name, and
 * GetMergeTypesImpl runs the query on its own read-only session and disposes it afterwards.
 */
using System.Linq;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model.MergeTypes;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class GetMergeTypes : CommandBase<GetMergeTypesArgs, GetMergeTypesArgs.Response, GetMergeTypesImpl>
    {
        public override string Name => GetMergeTypesArgs.Command;
   }


    public class GetMergeTypesImpl : CommandImplBase<GetMergeTypesArgs, GetMergeTypesArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetMergeTypesImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetMergeTypesArgs.Response Execute(GetMergeTypesArgs args)
        {
            // No ordering is requested, so the array follows whatever order the query returns; an
            // empty table gives an empty array.
            var mergeTypes = _nhSession
                .QueryOver<MergeTypeBase>()
                .List()
                .Select(st => new MergeTypeInfo
                {
                    MergeTypeId = st.Id,
                    MergeTypeName = st.Name
                });

            return Success(new GetMergeTypesArgs.Response
            {
                MergeTypes = mergeTypes.ToArray()
            });
        }


        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
