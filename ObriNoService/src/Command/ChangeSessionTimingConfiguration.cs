/*
 * Binds the contract's session timing configuration command name to
 * ChangeSessionTimingConfigurationImpl through CommandBase's type parameters.
 */
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class ChangeSessionTimingConfiguration:
        CommandBase<ChangeSessionTimingConfigurationArgs, ChangeSessionTimingConfigurationArgs.Response, ChangeSessionTimingConfigurationImpl>
    {
        public override string Name => ChangeSessionTimingConfigurationArgs.Command;
    }
}
