/*
 * Takes no inputs and gets back only the echoed command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class RestartDecodersArgs : CommandArgsBase<RestartDecodersArgs.Response>
    {
        public static readonly string Command = "RESTDECDR";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
