/*
 * Takes no inputs, and its reply holds only the echoed command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class ResynchronizeArgs : CommandArgsBase<ResynchronizeArgs.Response>
    {
        public static readonly string Command = "SYNC";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
