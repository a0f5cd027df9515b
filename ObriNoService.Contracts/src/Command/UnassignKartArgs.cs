/*
 * Unassigns the kart from a race competitor in a session and sends the UnassignLaps flag with the
 * request. The reply returns the command code.
 */
using ObriNoService.Contracts;

namespace ObriNoService.Contracts.Command
{
    public class UnassignKartArgs : CommandArgsBase<UnassignKartArgs.Response>
    {
        public int SessionId { get; set; }
        public int RaceCompetitorId { get; set; }
        public bool UnassignLaps { get; set; }

        public static readonly string Command = "UNASGNKT";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return UnassignKartArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
