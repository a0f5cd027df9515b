/*
 * Defines a command that hands the caller's show-race-time flag to the timing engine.
 * SetRaceTimeVisibility gives the command its name, and its implementation class, built with an
 * ITimingEngine, does the work in Execute.
 */
using ObriNoService.Contracts.Command;
using RaceManagement.Timing.Engine;

namespace ObriNoService.Command
{
	public class SetRaceTimeVisibility : CommandBase<SetRaceTimeVisibilityArgs, SetRaceTimeVisibilityArgs.Response, SetRaceTimeVisibilityImpl>
	{
		public override string Name
		{
			get { return SetRaceTimeVisibilityArgs.Command; }
		}
	}

	/// <summary>
	/// Passes the show-race-time flag to the timing engine and always reports success.
	/// </summary>
	public class SetRaceTimeVisibilityImpl : CommandImplBase<SetRaceTimeVisibilityArgs, SetRaceTimeVisibilityArgs.Response>
	{
		private readonly ITimingEngine _timingEngine;

		public SetRaceTimeVisibilityImpl(ITimingEngine timingEngine)
		{
			_timingEngine = timingEngine;
		}

		public override SetRaceTimeVisibilityArgs.Response Execute(SetRaceTimeVisibilityArgs args)
		{
		    _timingEngine.SetRaceTimeVisibility(args.ShowRaceTime);
		    
            // Nothing from the engine call feeds into this response; only an exception thrown by
            // SetRaceTimeVisibility would stop this line from running.
            return new SetRaceTimeVisibilityArgs.Response( ) { Success = true };
		}
	}

}
