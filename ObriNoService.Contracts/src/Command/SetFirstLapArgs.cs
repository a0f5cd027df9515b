/*
 * Marks a passing in a session as the first lap. It has the same fields as SetFirstFinisherArgs,
 * so only the Command string tells the two requests and their replies apart.
 */
using ObriNoService.Contracts;

namespace ObriNoService.Contracts.Command
{
    public class SetFirstLapArgs : CommandArgsBase<SetFirstLapArgs.Response>
    {
        public int SessionId { get; set; }
        public long PassingId { get; set; }

        public static readonly string Command = "SETFSTLAP";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SetFirstLapArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
