/*
 * Starts the clock for one session, named only by SessionId. The reply reports the "STACLOCK" code
 * through CommandId.
 */
namespace ObriNoService.Contracts.Command
{
    public class StartClockArgs : CommandArgsBase<StartClockArgs.Response>
    {
        public int SessionId { get; set; }

        public static readonly string Command = "STACLOCK";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return StartClockArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
