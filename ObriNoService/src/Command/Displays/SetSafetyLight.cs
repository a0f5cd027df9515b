/*
 * Sets one safety light. The flag point id and the state from the arguments go straight to the
 * injected safety-lights display, and an empty success response follows.
 */
using ObriNoService.Contracts.Command.Displays;
using ObriNoService.Displays.SafetyLights;
using System.Transactions;

namespace ObriNoService.Command.Displays
{
	public class SetSafetyLight : CommandBase<SetSafetyLightArgs, SetSafetyLightArgs.Response, SetSafetyLightImpl>
	{
		public override string Name => SetSafetyLightArgs.Command;
	}

	public class SetSafetyLightImpl : CommandImplBase<SetSafetyLightArgs, SetSafetyLightArgs.Response>
	{
		private readonly ISafetyLightsDisplay _safetyLightDisplay;

		public SetSafetyLightImpl(ISafetyLightsDisplay safetyLightDisplay)
		{
			_safetyLightDisplay = safetyLightDisplay;
		}

		public override SetSafetyLightArgs.Response Execute(SetSafetyLightArgs args)
		{
			// The id is not checked here, so what happens for an unknown id depends on SetLight.
			_safetyLightDisplay.SetLight(args.FlagPointId, args.State);
			return Success(new());
		}
	}
}
