/*
 * Pairs the command name from GetEventCompetitorsArgs with its argument, response and
 * implementation types.
 */
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
	public class GetEventCompetitors : CommandBase<GetEventCompetitorsArgs, GetEventCompetitorsArgs.Response, GetEventCompetitorsImpl>
	{
		public override string Name => GetEventCompetitorsArgs.Command;
	}
}
