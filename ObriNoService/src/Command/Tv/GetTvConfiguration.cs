/*
 * Registers the TV configuration command, binding its contract arguments and response to
 * GetTvConfigurationImpl.
 */
using ObriNoService.Contracts.Command.Tv;

namespace ObriNoService.Command.Tv
{
    public class GetTvConfiguration : CommandBase<GetTvConfigurationArgs, GetTvConfigurationArgs.Response, GetTvConfigurationImpl>
    {
        public override string Name => GetTvConfigurationArgs.Command;
    }
}
