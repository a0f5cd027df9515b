/*
 * Takes no inputs, and its reply holds only the echoed command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class ResynchronizeLoopsArgs : CommandArgsBase<ResynchronizeLoopsArgs.Response>
    {
        public static readonly string Command = "SYNCLOOPS";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
