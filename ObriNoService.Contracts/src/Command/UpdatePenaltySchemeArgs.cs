using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Arguments for the UPDPENSCHMS command. The whole penalty scheme travels as a single
    /// PenaltySchemeInfo object rather than as separate fields.
    /// </summary>
    public class UpdatePenaltySchemeArgs : CommandArgsBase<UpdatePenaltySchemeArgs.Response>
    {
        /// <summary>
        /// The integer ID of the UpdatePenaltyScheme command.
        /// </summary>
        /// 
        public static readonly string Command = "UPDPENSCHMS";

        /// <summary>
        /// PenaltyScheme properties and values.
        /// </summary>
        /// 
        public PenaltySchemeInfo PenaltyScheme { get; set; }

        /// <summary>
        /// Response object to acknowledge execution of a UpdatePenaltyScheme command.
        /// </summary>
        public class Response : CommandResponseBase
        {
            /// <summary>
            /// The integer ID of the UpdatePenaltyScheme command.
            /// </summary>
            /// 
            public override string CommandId => Command;

            /// <summary>
            /// The penalty scheme as it stands after the update, returned to the sender.
            /// </summary>
            public PenaltySchemeInfo PenaltyScheme { get; set; }
        }
    }
}
