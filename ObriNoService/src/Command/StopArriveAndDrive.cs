/*
 * Stops arrive and drive on the timing engine and returns an empty response.
 */
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    /// <summary>
    /// Command to stop arrive and drive
    /// </summary>
    public class StopArriveAndDrive : CommandBase<StopArriveAndDriveArgs, StopArriveAndDriveArgs.Response, StopArriveAndDriveImpl>
    {
        /// <summary>
        /// Command name
        /// </summary>
        public override string Name => StopArriveAndDriveArgs.Command;
    }

    /// <summary>
    /// Implements StopArriveAndDrive command
    /// </summary>
    public class StopArriveAndDriveImpl : CommandImplBase<StopArriveAndDriveArgs, StopArriveAndDriveArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        /// <summary>
        /// Constructor
        /// </summary>
        public StopArriveAndDriveImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override StopArriveAndDriveArgs.Response Execute(StopArriveAndDriveArgs args)
        {
            // Called with no state check and without using any argument, so what happens when
            // nothing is running depends entirely on the engine's StopArriveAndDrive.
            _timingEngine.StopArriveAndDrive();
            return Success(new StopArriveAndDriveArgs.Response());
        }
    }
}
