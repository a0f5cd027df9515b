/*
 * Validates a requested session duration, converts the requested count direction, and passes both
 * to the timing engine for the given session. A duration that cannot be parsed is reported in the
 * response as an error rather than thrown.
 */
using ObriNo.Core.Model;
using ObriNoService.Contracts.Command;
using System;
using System.Reactive.Linq;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class ChangeSessionDuration : CommandBase<ChangeSessionDurationArgs, ChangeSessionDurationArgs.Response, ChangeSessionDurationImpl>
    {
        public override string Name => ChangeSessionDurationArgs.Command;
    }

    public class ChangeSessionDurationImpl : CommandImplBase<ChangeSessionDurationArgs, ChangeSessionDurationArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        public ChangeSessionDurationImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override ChangeSessionDurationArgs.Response Execute(ChangeSessionDurationArgs args)
        {
            string error = null;

            // The direction is converted by name: its ToString text is parsed into the engine's
            // Count enum, and a name with no match becomes null instead of failing the command.
            var direction = Enum.TryParse(args.Direction.ToString(), out RaceManagement.Timing.Engine.Model.Count v)
                ? v as RaceManagement.Timing.Engine.Model.Count?
                : null;

            // Only the duration is checked; when it does not parse, the engine is not called at
            // all.
            if (SessionDuration.TryParse(args.Duration, out var duration))
            {
                _timingEngine.UpdateSessionDuration(args.SessionId, duration, direction);
            }
            else
                error = "Duration is not valid";

            // Success is true exactly when no error text was set, and Error stays null on success.
            return new ChangeSessionDurationArgs.Response()
            {
                Success = string.IsNullOrWhiteSpace(error),
                Error = string.IsNullOrWhiteSpace(error) ? null : error
            };
        }
    }
}
