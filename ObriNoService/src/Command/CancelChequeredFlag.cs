/*
 * Exposes the timing engine's cancel-chequered-flag action as a command: the implementation passes
 * the requested session id to the engine and returns the engine's boolean outcome as the
 * response's Success flag.
 */
using ObriNoService.Contracts.Command;
using System.Reactive.Linq;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class CancelChequeredFlag : CommandBase<CancelChequeredFlagArgs, CancelChequeredFlagArgs.Response, CancelChequeredFlagImpl>
    {
        public override string Name => CancelChequeredFlagArgs.Command;
    }

    public class CancelChequeredFlagImpl : CommandImplBase<CancelChequeredFlagArgs, CancelChequeredFlagArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        public CancelChequeredFlagImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override CancelChequeredFlagArgs.Response Execute(CancelChequeredFlagArgs args)
        {
            var sessionId = args.SessionId;
            // Any engine exception is not caught here and reaches the caller.
            var result = _timingEngine.CancelChequeredFlag(sessionId);
            return new CancelChequeredFlagArgs.Response
            {
                Success = result
            };
        }
    }
}
