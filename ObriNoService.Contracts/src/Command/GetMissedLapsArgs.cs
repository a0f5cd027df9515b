/*
 * Declares a command with no request properties whose Response carries nothing but the command
 * code itself.
 */
namespace ObriNoService.Contracts.Command
{
    public class GetMissedLapsArgs : CommandArgsBase<GetMissedLapsArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETMSDLAPS";

        #endregion Constants

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            /// <summary>
            /// Echoes the request's code back.
            /// </summary>
            public override string CommandId => Command;

            #endregion Properties

        }

        #endregion Responses

    }
}
