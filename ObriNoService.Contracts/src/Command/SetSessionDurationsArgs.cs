/*
 * Sets durations for several sessions of one event; each SessionDurationInfo pairs a session id
 * with a duration, and the reply returns the command code.
 */
namespace ObriNoService.Contracts.Command
{

    public class SetSessionDurationsArgs : CommandArgsBase<SetSessionDurationsArgs.Response>
    {
        public int EventId { get; set; }
        public SessionDurationInfo[] Durations { get; set; }

        public static readonly string Command = "SETSDURS";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SetSessionDurationsArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }

    public class SessionDurationInfo
    {
        public int SessionId { get; set; }
        /// <summary>
        /// Sent as a string, so this contract neither parses the duration nor fixes its format.
        /// </summary>
        public string Duration { get; set; }
    }

}
