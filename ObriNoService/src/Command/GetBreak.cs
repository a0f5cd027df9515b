/*
 * Looks up one break by id in a read-only session and returns it converted by ToBreakInfo. The
 * break must belong to the requested event. A missing break and one that belongs to another event
 * both raise the same not-found exception.
 */
using System;
using ObriNoService.Contracts.Command;
using ObriNoService.Extensions;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;

namespace ObriNoService.Command
{
    public class GetBreak : CommandBase<GetBreakArgs, GetBreakArgs.Response, GetBreakImpl>
    {
        public override string Name
        {
            get { return GetBreakArgs.Command; }
        }
    }

    public class GetBreakImpl : CommandImplBase<GetBreakArgs, GetBreakArgs.Response>
    {
        private readonly IReadOnlySession _nhSession;

        public GetBreakImpl(IReadOnlySession nhSession)
        {
            _nhSession = nhSession;
        }

        public override GetBreakArgs.Response Execute(GetBreakArgs args)
        {
            var breakModel = _nhSession.Get<Break>(args.BreakId);

            // The null test comes first, so the Event comparison is never reached for a missing
            // break.
            if (breakModel == null || breakModel.Event.Id != args.EventId)
                throw new Exception(string.Format("Break {0} not found for event {1}", args.BreakId, args.EventId));

            return Success(new GetBreakArgs.Response
            {
                Break = breakModel.ToBreakInfo()
            });
        }

        public override void Dispose()
        {
            _nhSession.Dispose();
            base.Dispose();
        }
    }
}
