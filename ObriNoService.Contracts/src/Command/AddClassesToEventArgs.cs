/*
 * Request and reply for the ADDCLSEVT command, which sends an event id and the selected race
 * classes; the reply adds no fields of its own.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Adds the selected race classes to an event.
    /// </summary>
    public class AddClassesToEventArgs : CommandArgsBase<AddClassesToEventArgs.Response>
    {
        public static readonly string Command = "ADDCLSEVT";

        public int EventId { get; set; }
        public RaceClassSelectionDto[] Classes { get; set; }

        public class Response : CommandResponseBase
        {
            /// <summary>
            /// Returns the request's Command string, which pairs this reply with its request.
            /// </summary>
            public override string CommandId => Command;
        }
    }
}
