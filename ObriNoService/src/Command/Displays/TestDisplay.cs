/*
 * Runs the self-test of one display chosen by id and blocks until its two-second test task
 * finishes before reporting success.
 */
using ObriNoService.Contracts.Command.Displays;
using ObriNoService.Displays;
using RaceManagement.Timing.Engine;
using System;
using System.Linq;

namespace ObriNoService.Command.Displays
{
	public class TestDisplay : CommandBase<TestDisplayArgs, TestDisplayArgs.Response, TestDisplayImpl>
	{
		public override string Name => TestDisplayArgs.Command;
	}

	public class TestDisplayImpl : CommandImplBase<TestDisplayArgs, TestDisplayArgs.Response>
	{
		private readonly IDisplayManager _displayManager;

		public TestDisplayImpl(IDisplayManager displayManager)
		{
			_displayManager = displayManager;
		}

		public override TestDisplayArgs.Response Execute(TestDisplayArgs args)
		{
			// Ids are compared against the settings record in Item1. When nothing matches, the
			// command throws an error naming the requested id.
			var display = _displayManager.Displays.FirstOrDefault(x => x.Item1.Id == args.DisplayId);
			if (display == null)
			{
				throw new Exception($"Display {args.DisplayId} not found");
			}

			// Wait blocks the command thread, and a failing test surfaces as an
			// AggregateException.
			display.Item2.Test(TimeSpan.FromSeconds(2)).Wait();

			return Success(new());
		}
	}
}
