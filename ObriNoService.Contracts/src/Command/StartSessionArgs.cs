/*
 * Starts one session by id and pairs the request with a reply that reports the same command code
 * through the outer Command field.
 */
namespace ObriNoService.Contracts.Command
{
    public class StartSessionArgs : CommandArgsBase<StartSessionArgs.Response>
    {
        public int SessionId { get; set; }

        public static readonly string Command = "START";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return StartSessionArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
