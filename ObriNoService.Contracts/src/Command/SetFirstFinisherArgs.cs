/*
 * Marks a passing in a session as the first finisher. It has the same fields as SetFirstLapArgs,
 * and only its command code differs.
 */
using ObriNoService.Contracts;

namespace ObriNoService.Contracts.Command
{
    public class SetFirstFinisherArgs : CommandArgsBase<SetFirstFinisherArgs.Response>
    {
        public int SessionId { get; set; }
        /// <summary>
        /// A long, unlike the int session and competitor ids, matching the passing ids in the other
        /// commands here.
        /// </summary>
        public long PassingId { get; set; }

        public static readonly string Command = "SETFSTFIN";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SetFirstFinisherArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
