/*
 * Changes the run duration of one competitor in a session on the live timing engine, with no
 * database work or notification. Execute parses the duration text with SessionDuration.TryParse
 * and throws when parsing fails, so the engine is only called with a parsed value.
 */
namespace ObriNoService.Command
{
    using Contracts.Command;
    using RaceManagement.Timing.Engine;

    public class UpdateRunDuration : CommandBase<UpdateRunDurationArgs, UpdateRunDurationArgs.Response,
        UpdateRunDurationImpl>
    {
        public override string Name => UpdateRunDurationArgs.Command;
    }

    public class UpdateRunDurationImpl : CommandImplBase<UpdateRunDurationArgs, UpdateRunDurationArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        public UpdateRunDurationImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        public override UpdateRunDurationArgs.Response Execute(UpdateRunDurationArgs args)
        {
            if (ObriNo.Core.Model.SessionDuration.TryParse(args.Duration, out var duration))
            {
                _timingEngine.UpdateRunDuration(args.SessionId, args.RaceCompetitorId, duration);
            }
            else
            {
                throw new System.Exception("Duration is not valid");
            }

            return Success(new UpdateRunDurationArgs.Response());
        }
    }
}
