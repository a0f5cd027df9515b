/*
 * Starts an arrive-and-drive session on the timing engine for an event, refusing while the engine
 * reports a running race, and returns the event id the engine hands back.
 */
using ObriNoService.Contracts;
using ObriNoService.Contracts.Command;
using RaceManagement.Timing.Engine;
using System;

namespace ObriNoService.Command
{
    /// <summary>
    /// Command to start arrive and drive
    /// </summary>
    public class StartArriveAndDrive : CommandBase<StartArriveAndDriveArgs, StartArriveAndDriveArgs.Response, StartArriveAndDriveImpl>
    {
        /// <summary>
        /// Command name
        /// </summary>
        public override string Name => StartArriveAndDriveArgs.Command;
    }

    /// <summary>
    /// Implements StartArriveAndDrive command
    /// </summary>
    public class StartArriveAndDriveImpl : CommandImplBase<StartArriveAndDriveArgs, StartArriveAndDriveArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        /// <summary>
        /// Constructor
        /// </summary>
        public StartArriveAndDriveImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override StartArriveAndDriveArgs.Response Execute(StartArriveAndDriveArgs args)
        {
            // Only the Running state blocks the start; every other race state lets the call
            // through to the engine.
            if (_timingEngine.CurrentRaceState == RaceState.Running)
            {
                throw new Exception("Cannot start arrive and drive - another session is active");
            }

            // The engine answers with a tuple: Item1 is the success flag, Item2 is the message
            // thrown on failure, and Item3 is the event id returned on success.
            var createSessionResult = _timingEngine.StartArriveAndDrive(args.EventId);
            if (!createSessionResult.Item1)
            {
                throw new Exception(createSessionResult.Item2);
            }

            return Success(new StartArriveAndDriveArgs.Response { EventId = createSessionResult.Item3 });
        }
    }
}
