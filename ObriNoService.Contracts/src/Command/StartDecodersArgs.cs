/*
 * Starts the decoders with no parameters, so the request holds only its command code and what
 * CommandArgsBase holds; the reply returns that code.
 */
namespace ObriNoService.Contracts.Command
{
    public class StartDecodersArgs : CommandArgsBase<StartDecodersArgs.Response>
    {
        public static readonly string Command = "STDECDR";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return StartDecodersArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
