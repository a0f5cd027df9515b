/*
 * Names the heat-grid-settings command after GetHeatGridSettingsArgs.Command and pairs its
 * argument and response types with GetHeatGridSettingsImpl through CommandBase.
 */
namespace ObriNoService.Command
{
    using ObriNoService.Contracts.Command;

    public class GetHeatGridSettings : CommandBase<GetHeatGridSettingsArgs, GetHeatGridSettingsArgs.Response, GetHeatGridSettingsImpl>
    {
        public override string Name => GetHeatGridSettingsArgs.Command;
    }
}
