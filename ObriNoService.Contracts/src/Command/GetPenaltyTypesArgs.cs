/*
 * Retrieves the penalty types. Nothing is sent beyond the command code, and the nested Response,
 * tied to the request through the base class's type argument, returns PenaltyTypeInfo entries.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetPenaltyTypesArgs : CommandArgsBase<GetPenaltyTypesArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETPENTYPS";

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
            /// Returns the outer Command string so that request and reply share one code.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the types.
            /// </summary>
            /// <value>The types.</value>
            public PenaltyTypeInfo[] PenaltyTypes { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
