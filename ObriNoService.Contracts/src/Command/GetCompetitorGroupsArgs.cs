/*
 * Defines the request and reply for fetching competitor groups. The request carries an event id,
 * and the nested Response, tied to it through the base class's type argument, returns the groups
 * as an array of CompetitorGroupInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetCompetitorGroupsArgs : CommandArgsBase<GetCompetitorGroupsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETCOMPGRPS";

        #endregion Constants

        #region Properties

        public int EventId { get; set; }

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            public override string CommandId => Command;

            public CompetitorGroupInfo[] CompetitorGroups { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
