/*
 * Registers a command whose implementation passes the event, event competitor and booked session
 * ids straight to the timing engine's queue, then reports success with an empty response. It opens
 * no transaction and sends no messages of its own.
 */
using ObriNoService.Contracts.Command;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class AddCompetitorToQueue : CommandBase<
        AddCompetitorToQueueArgs,
        AddCompetitorToQueueArgs.Response,
        AddCompetitorToQueueImpl
    >
    {
        public override string Name => AddCompetitorToQueueArgs.Command;

    }

    public class AddCompetitorToQueueImpl
        : CommandImplBase<AddCompetitorToQueueArgs, AddCompetitorToQueueArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        public AddCompetitorToQueueImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override AddCompetitorToQueueArgs.Response Execute(AddCompetitorToQueueArgs args)
        {
            // Any exception from the engine propagates out of Execute, so Success is reached only
            // after this call returns.
            _timingEngine.AddCompetitorToQueue(args.EventId, args.EventCompetitorId, args.BookedSessionId);
            return Success(new AddCompetitorToQueueArgs.Response());
        }
    }
}
