/*
 * Reads an event's competitor queue from the live timing engine rather than from the database and
 * returns it as QueuedCompetitorInfo rows.
 */
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using ObriNoService.Contracts.Dto;
using RaceManagement.Core;
using System.Linq;

namespace ObriNoService.Command
{
    /// <summary>
    /// Command to get queued competitors
    /// </summary>
    public class GetQueuedCompetitors : CommandBase<GetQueuedCompetitorsArgs, GetQueuedCompetitorsArgs.Response, GetQueuedCompetitorsImpl>
    {
        /// <summary>
        /// Command name
        /// </summary>
        public override string Name => GetQueuedCompetitorsArgs.Command;
    }

    /// <summary>
    /// Implements GetQueuedCompetitors command
    /// </summary>
    public class GetQueuedCompetitorsImpl : CommandImplBase<GetQueuedCompetitorsArgs, GetQueuedCompetitorsArgs.Response>
    {
        private readonly RaceManagement.Timing.Engine.ITimingEngine _timingEngine;

        /// <summary>
        /// Constructor
        /// </summary>
        public GetQueuedCompetitorsImpl(RaceManagement.Timing.Engine.ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override GetQueuedCompetitorsArgs.Response Execute(GetQueuedCompetitorsArgs args)
        {
            // Every row gets the requested EventId copied in. A missing RunDuration becomes an
            // empty string; otherwise its EditValue text is used. ToArray materialises the queue
            // as it stands at this moment, so later engine changes don't alter the response.
            var queue = _timingEngine.GetCompetitorQueue(args.EventId)
                .Select(x => new QueuedCompetitorInfo
                {
                    EventId = args.EventId,
                    EventCompetitorId = x.EventCompetitorId,
                    CompetitorName = x.CompetitorName,
                    RunDuration = x.RunDuration == null ? string.Empty : x.RunDuration.EditValue
                }).ToArray();

            return Success(new GetQueuedCompetitorsArgs.Response { QueuedCompetitors = queue });
        }
    }
}
