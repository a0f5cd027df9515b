/*
 * Declares an input-free command whose Response holds a list of event dates; only System is
 * imported, because DateTime is the sole payload type.
 */
using System;

namespace ObriNoService.Contracts.Command
{
    public class GetEventDatesArgs : CommandArgsBase<GetEventDatesArgs.Response>
    {

        #region Constants

        public static readonly string Command = "GETEVTDTS";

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
            /// Returns the outer Command string, so the reply reports the same code the request was
            /// sent with.
            /// </summary>
            public override string CommandId => Command;

            /// <summary>
            /// Gets or sets a list of event dates.
            /// </summary>
            /// <value>The event dates.</value>
            public DateTime[] EventDates { get; set; }


            #endregion Properties

        }

        #endregion Responses

    }
}
