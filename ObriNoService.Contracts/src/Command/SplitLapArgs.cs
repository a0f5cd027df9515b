/*
 * Asks for one passing of a race competitor in a session to be split into the number of parts
 * given by SplitInto. The reply only reports the command code.
 */
using ObriNoService.Contracts;

namespace ObriNoService.Contracts.Command
{
    public class SplitLapArgs : CommandArgsBase<SplitLapArgs.Response>
    {
        public int SessionId { get; set; }
        public int RaceCompetitorId { get; set; }
        public long PassingId { get; set; }
        /// <summary>
        /// A plain int; this contract does not limit it to any range.
        /// </summary>
        public int SplitInto { get; set; }

        public static readonly string Command = "SPLITLAP";

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SplitLapArgs.Command;
                }
            }

            public Response()
            {

            }
        }
    }
}
