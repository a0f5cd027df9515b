/*
 * Sets two separate flags on one race competitor, one for championship points and one for heat
 * points. The reply only returns the command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class SetNoChampPointsArgs : CommandArgsBase<SetNoChampPointsArgs.Response>
    {
        public int RaceCompetitorId { get; set; }
        public bool NoChampPoints { get; set; }
        public bool NoHeatPoints { get; set; }

        public static readonly string Command = "SETNOCP";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SetNoChampPointsArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
