/*
 * Fetches the available merge types with no input beyond the command code; the nested Response
 * returns them as an array of MergeTypeInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetMergeTypesArgs : CommandArgsBase<GetMergeTypesArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETMERGTYPES";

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
            /// Overrides the base member so the reply is identified by the outer class's Command
            /// code rather than a code of its own.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the available merge types.
            /// </summary>
            /// <value>The available merge types.</value>
            public MergeTypeInfo[] MergeTypes { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
