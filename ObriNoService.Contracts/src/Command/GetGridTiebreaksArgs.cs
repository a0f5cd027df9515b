/*
 * Fetches the available grid tiebreaks. The request takes no parameters, and the nested Response,
 * bound to it as the base class's type argument, returns them as an array of GridTiebreakInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetGridTiebreaksArgs : CommandArgsBase<GetGridTiebreaksArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETGRDTBKS";

        #endregion Constants

        #region Properties

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            /// <summary>
            /// Keeps the reply's command code equal to the request's.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the available grid tiebreaks.
            /// </summary>
            /// <value>The available grid tiebreaks.</value>
            public GridTiebreakInfo[] GridTiebreaks { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
