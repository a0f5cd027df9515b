/*
 * Sends an array of CompetitorGroupInfo for one race class in an event. The reply has no data and
 * reports the command code.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class UpdateCompetitorGroupsArgs : CommandArgsBase<UpdateCompetitorGroupsArgs.Response>
    {
        public int EventId { get; set; }
        public int RaceClassId { get; set; }
        /// <summary>
        /// Null and empty arrays are distinct values here.
        /// </summary>
        public CompetitorGroupInfo[] CompetitorGroups { get; set; }

        public static readonly string Command = "UPDCOMPGRPS";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return UpdateCompetitorGroupsArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
