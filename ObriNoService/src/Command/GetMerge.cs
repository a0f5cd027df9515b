/*
 * Returns one merge looked up by id through a read-only session and converted with ToMergeInfo.
 * GetMerge only supplies the command name and ties the args and response types to GetMergeImpl,
 * which does the lookup.
 */
using System;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using ObriNoService.Extensions;
using NHibernate.Criterion;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.MergeTypes;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class GetMerge : CommandBase<GetMergeArgs, GetMergeArgs.Response, GetMergeImpl>
    {
        public override string Name => GetMergeArgs.Command;
   }


    public class GetMergeImpl : CommandImplBase<GetMergeArgs, GetMergeArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetMergeImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetMergeArgs.Response Execute(GetMergeArgs args)
        {
            var mergeId = args.MergeId;
            
            var merge = _nhSession.Get<Merge>(mergeId);
            if (merge == null)
            {
                // An unknown id fails the command with ArgumentException instead of returning an
                // empty merge.
                throw new ArgumentException($"Merge {mergeId} not found");
            }

            var mergeInfo = merge.ToMergeInfo();

            return Success(new GetMergeArgs.Response
            {
                Merge = mergeInfo
            });
        }

        /// <summary>
        /// Disposes the injected session along with the command implementation.
        /// </summary>
        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
