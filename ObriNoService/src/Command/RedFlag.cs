/*
 * Red-flags a session by passing its id to the timing engine and returning the engine's boolean
 * result as the response's Success value.
 */
using ObriNoService.Contracts.Command;
using NHibernate;
using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class RedFlag : CommandBase<RedFlagArgs, RedFlagArgs.Response, RedFlagImpl>
    {
        public override string Name => RedFlagArgs.Command;
    }

    public class RedFlagImpl : CommandImplBase<RedFlagArgs, RedFlagArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        public RedFlagImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override RedFlagArgs.Response Execute(RedFlagArgs args)
        {
            var sessionId = args.SessionId;

            var result = _timingEngine.RedFlag(sessionId);

            // The response is built directly rather than through Success(...), so a false result
            // from the engine reaches the caller as Success = false.
            return new RedFlagArgs.Response { Success = result };
        }
    }
}
