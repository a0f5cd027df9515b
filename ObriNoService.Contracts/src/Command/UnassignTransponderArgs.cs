/*
 * Unassigns one transponder, given as an int, from a race competitor in a session. The reply has
 * no data and reports the command code.
 */
using ObriNoService.Contracts;

namespace ObriNoService.Contracts.Command
{
    public class UnassignTransponderArgs : CommandArgsBase<UnassignTransponderArgs.Response>
    {
        public int SessionId { get; set; }
        public int RaceCompetitorId { get; set; }
        public int Transponder { get; set; }

        public static readonly string Command = "UNASGNTX";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return UnassignTransponderArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
