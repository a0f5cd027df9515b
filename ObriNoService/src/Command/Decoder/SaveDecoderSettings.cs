/*
 * Binds the save-decoder-settings command name to its args, response and implementation types.
 */
using ObriNoService.Contracts.Command.Decoder;

namespace ObriNoService.Command.Decoder
{
    	public class SaveDecoderSettings : CommandBase<SaveDecoderSettingsArgs, SaveDecoderSettingsArgs.Response, SaveDecoderSettingsImpl>
    	{
        	public override string Name => SaveDecoderSettingsArgs.Command;
    	}
}
