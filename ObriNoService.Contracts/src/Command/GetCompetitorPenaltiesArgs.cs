/*
 * Pairs a penalty lookup request with its reply: a session id and a race competitor id are sent,
 * and the nested Response brings back that competitor's penalties as an array.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetCompetitorPenaltiesArgs : CommandArgsBase<GetCompetitorPenaltiesArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETCOMPPEN";

        #endregion Constants

        #region Properties

        public int SessionId { get; set; }

        public int RaceCompetitorId { get; set; }

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            /// <summary>
            /// Returns the outer class's Command value, so the reply carries the same command code
            /// as the request it answers.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the penalties.
            /// </summary>
            /// <value>The penalties.</value>
            public CompetitorPenaltyInfo[] Penalties { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
