/*
 * Switches the timing engine to another event and session, refusing while a race is running.
 * Errors reported by the engine through a callback become the response.
 */
using System;
using ObriNoService.Contracts.Command;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class ChangeSession : CommandBase<ChangeSessionArgs, ChangeSessionArgs.Response, ChangeSessionImpl>
    {
        public override string Name => ChangeSessionArgs.Command;
    }

    public class ChangeSessionImpl : CommandImplBase<ChangeSessionArgs, ChangeSessionArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        public ChangeSessionImpl( ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override ChangeSessionArgs.Response Execute(ChangeSessionArgs args)
        {
            var eventId = args.EventId;
            var sessionId = args.SessionId;
            string error = null;

            if (_timingEngine.CurrentRaceState == RaceState.Running)
            {
                // Switching is refused while the current race state is Running.
                throw new Exception("Please end currrent race before starting timing for new session");
            }

            // SetRace reports errors through the callback, which stores them in error. An empty or
            // whitespace-only error counts as success.
            _timingEngine.SetRace(eventId, sessionId, e => error = e );
            return new ChangeSessionArgs.Response
            {
                Success = string.IsNullOrWhiteSpace( error ),
                Error = string.IsNullOrWhiteSpace( error ) ? null : error
            };
        }
    }
}
