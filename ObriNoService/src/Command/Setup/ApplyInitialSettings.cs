/*
 * Binds the ApplyInitialSettingsArgs request and response types to ApplyInitialSettingsImpl
 * through CommandBase, and takes the command name from the contract's Command constant.
 */
using ObriNoService.Contracts.Command.Setup;

namespace ObriNoService.Command.Setup
{
    public class ApplyInitialSettings : CommandBase<ApplyInitialSettingsArgs, ApplyInitialSettingsArgs.Response, ApplyInitialSettingsImpl>
    {
        public override string Name => ApplyInitialSettingsArgs.Command;

        public ApplyInitialSettings() : base() { }
    }
}
