/*
 * Starts a yellow flag in one session, named by SessionId. The reply has no data and reports the
 * same command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class StartYellowFlagArgs : CommandArgsBase<StartYellowFlagArgs.Response>
    {
        public int SessionId { get; set; }

        public static readonly string Command = "STAYLWFLG";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return StartYellowFlagArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
