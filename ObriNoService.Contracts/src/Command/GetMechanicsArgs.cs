/*
 * Declares an input-free command whose nested Response returns the list of mechanics; unlike most
 * similar classes, it has no empty Properties or Constructors regions.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetMechanicsArgs : CommandArgsBase<GetMechanicsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GEMECHS";

        #endregion Constants

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            /// <summary>
            /// Returns the outer Command value for the reply.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets a list of mechanics.
            /// </summary>
            /// <value>The mechanics.</value>
            public MechanicInfo[] Mechanics { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
