/*
 * Takes no inputs, and its Response carries only the echoed command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class ResynchronizeDisplaysArgs : CommandArgsBase<ResynchronizeDisplaysArgs.Response>
    {
        public static readonly string Command = "SYNCDSPLYS";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
