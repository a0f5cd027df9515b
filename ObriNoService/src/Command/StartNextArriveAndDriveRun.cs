/*
 * Asks the timing engine to start the next arrive-and-drive run for the event id in the request.
 * The response is empty, so any outcome from the engine is not passed back to the caller.
 */
using ObriNoService.Contracts.Command;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class StartNextArriveAndDriveRun: CommandBase<StartNextArriveAndDriveRunArgs, StartNextArriveAndDriveRunArgs.Response, StartNextArriveAndDriveRunImpl>
    {
        public override string Name => StartNextArriveAndDriveRunArgs.Command;
    }

    public class StartNextArriveAndDriveRunImpl : CommandImplBase<StartNextArriveAndDriveRunArgs, StartNextArriveAndDriveRunArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;
        public StartNextArriveAndDriveRunImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override StartNextArriveAndDriveRunArgs.Response Execute(StartNextArriveAndDriveRunArgs args)
        {
            var eventId = args.EventId;

            _timingEngine.StartNextArriveAndDriveRun(eventId);

            // The response carries no fields, so success or failure cannot be read from it.
            return new StartNextArriveAndDriveRunArgs.Response();
        }
    }
}
