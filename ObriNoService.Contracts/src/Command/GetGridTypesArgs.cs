/*
 * Retrieves the list of grid types; nothing is sent beyond the command code, and the nested
 * Response holds the results as GridTypeInfo entries.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetGridTypesArgs : CommandArgsBase<GetGridTypesArgs.Response>
    {

        #region Constants

        /// <summary>
        /// Declared static, so a single code is shared by every instance and the nested Response
        /// can read it without an instance.
        /// </summary>
        public static readonly string Command = "GETGRDTYPES";

        #endregion Constants

        #region Properties

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the available grid types.
            /// </summary>
            /// <value>The available grid types.</value>
            public GridTypeInfo[] GridTypes { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
