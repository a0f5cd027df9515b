/*
 * Changes a competitor's status in the current timing session. The requested status arrives as
 * text and is matched against the description of each RaceCompetitorStatus value before the timing
 * engine is asked to apply it.
 */
using System;
using System.Linq;
using ObriNo.Core.Extensions;
using ObriNoService.Client;
using ObriNoService.Contracts.Command;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
    public class SetCompetitorStatus : CommandBase<SetCompetitorStatusArgs, SetCompetitorStatusArgs.Response, SetCompetitorStatusImpl>
    {
        #region Overrides of CommandBase<SetCompetitorStatusArgs,SetCompetitorStatusArgs.Response,SetCompetitorStatusImpl>

        public override string Name => SetCompetitorStatusArgs.Command;

        #endregion
    }

    public class SetCompetitorStatusImpl : CommandImplBase<SetCompetitorStatusArgs, SetCompetitorStatusArgs.Response>
    {
        private readonly ITimingEngine _timingEngine;

        public SetCompetitorStatusImpl(ITimingEngine timingEngine)
        {
            _timingEngine = timingEngine;
        }

        #region Overrides of CommandImplBase<SetCompetitorStatusArgs,SetCompetitorStatusArgs.Response>

        public override SetCompetitorStatusArgs.Response Execute(SetCompetitorStatusArgs args)
        {
            // Casting to nullable makes FirstOrDefault yield null when no description matches,
            // rather than the enum's default value, so unknown text is caught below.
            var status = Enum.GetValues(typeof(RaceCompetitorStatus)).Cast<RaceCompetitorStatus?>()
                .FirstOrDefault(x => x.Description() == args.NewStatus);
            if (status == null)
            {
                throw new Exception($"Status {args.NewStatus} is not valid");
            }

            if (_timingEngine.SetCompetitorStatus(args.RaceCompetitorId, status.Value))
            {
                return Success(new SetCompetitorStatusArgs.Response());
            }
            else
            {
                // The engine returns false when the race competitor is not in its current session,
                // and that is reported as a failed response instead of an exception.
                return new SetCompetitorStatusArgs.Response {Success = false, Error = $"Competitor {args.RaceCompetitorId} not recognised in current session"};
            }
        }

        #endregion
    }
}
