/*
 * Looks up a single kart by id; the nested Response carries it back as one KartInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetKartArgs : CommandArgsBase<GetKartArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETKART";

        #endregion Constants

        #region Properties

        /// <summary>
        /// Non-nullable, so a request built without setting it sends zero.
        /// </summary>
        public int KartId { get; set; }

        #endregion Properties

        #region Constructors

        #endregion Constructors

        #region Responses

        public class Response : CommandResponseBase
        {

            #region Properties

            public override string CommandId => Command;

            /// <summary>
            /// A single object rather than an array, unlike the list commands that return karts.
            /// </summary>
            public KartInfo Kart { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
