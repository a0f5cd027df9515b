/*
 * Switches the lap counter to clock mode. The lap counter is taken to be the first display whose
 * settings record has the type text "Single Line Display".
 */
using ObriNoService.Contracts.Command.Displays;
using ObriNoService.Displays;
using RaceManagement.Core.Model.Display;
using RaceManagement.Timing.Engine;
using System;
using System.Linq;
using System.Transactions;

namespace ObriNoService.Command.Displays
{
	public class ShowClockOnLapCounter : CommandBase<ShowClockOnLapCounterArgs, ShowClockOnLapCounterArgs.Response, ShowClockOnLapCounterImpl>
	{
		public override string Name => ShowClockOnLapCounterArgs.Command;
	}

	public class ShowClockOnLapCounterImpl : CommandImplBase<ShowClockOnLapCounterArgs, ShowClockOnLapCounterArgs.Response>
	{
		private readonly IDisplayManager _displayManager;

		public ShowClockOnLapCounterImpl(IDisplayManager displayManager)
		{
			_displayManager = displayManager;
		}

		public override ShowClockOnLapCounterArgs.Response Execute(ShowClockOnLapCounterArgs args)
		{
			// Only the first match is cast. If it does not implement ISingleLineLedDisplay, the as
			// cast yields null and the exception below is thrown.
			var lapCounter = _displayManager.Displays.Where(x => x.Item1.Type == "Single Line Display").Select(x => x.Item2).FirstOrDefault() as ISingleLineLedDisplay;
			if (lapCounter == null)
			{
				throw new Exception("No lap counter configured");
			}

			lapCounter.ShowClock();

			return Success(new());
		}
	}
}
