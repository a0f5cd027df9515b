/*
 * Asks for the number of sectors without any input; the nested Response returns it as a single
 * int, and no using directives are needed because no DTO types are involved.
 */
namespace ObriNoService.Contracts.Command
{
    public class GetNumberOfSectorsArgs : CommandArgsBase<GetNumberOfSectorsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETNUMSECTS";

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
            /// Keeps the reply's code in step with the request's Command field.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets the number of sectors.
            /// </summary>
            /// <value>The number of sectors.</value>
            public int NumberOfSectors { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
