/*
 * Declares a parameterless command whose Response lists countries; the request has no properties,
 * so the command code alone identifies it.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetCountriesArgs : CommandArgsBase<GetCountriesArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETCNTRYS";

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
            /// Echoes the request's Command value so that reply and request share one code.
            /// </summary>
            public override string CommandId => Command;

            public CountryInfo[] Countries { get; set; }

            #endregion Properties

        }

        #endregion Responses

    }
}
