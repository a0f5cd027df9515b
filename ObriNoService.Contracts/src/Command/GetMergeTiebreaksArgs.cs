/*
 * Retrieves the available merge tiebreaks. The request has no parameters, and the nested Response,
 * linked to it through the base class's type argument, returns them as MergeTiebreakInfo entries.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetMergeTiebreaksArgs : CommandArgsBase<GetMergeTiebreaksArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETMERGTBKS";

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
            /// Reports the same command code as the request, read from the outer class's static
            /// field.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the available merge tiebreaks.
            /// </summary>
            /// <value>The available merge tiebreaks.</value>
            public MergeTiebreakInfo[] MergeTiebreaks { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
