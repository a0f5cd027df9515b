/*
 * Links the command name taken from PhotocellPassingArgs to the DiscardPhotocellPassingImpl
 * implementation.
 */
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
	public class DiscardPhotocellPassing : CommandBase<PhotocellPassingArgs, PhotocellPassingArgs.Response, DiscardPhotocellPassingImpl>
	{
		public override string Name
		{
			get { return ObriNoService.Contracts.Command.PhotocellPassingArgs.Command; }
		}
	}
}
