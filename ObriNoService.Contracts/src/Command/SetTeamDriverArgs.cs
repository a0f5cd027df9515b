/*
 * Sets the driver names for one race competitor in a session as a string array; the reply returns
 * the command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class SetTeamDriverArgs : CommandArgsBase<SetTeamDriverArgs.Response>
    {
        public int SessionId { get; set; }
        public int RaceCompetitorId { get; set; }
        /// <summary>
        /// Both null and empty arrays can be sent; this type checks neither.
        /// </summary>
        public string[] DriverNames { get; set; }

        public static readonly string Command = "SETTEAMDRVS";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SetTeamDriverArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
