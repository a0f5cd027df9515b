/*
 * Registers a tyre type and engine for an event competitor in a session. The Response carries only
 * the echoed command code.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class RegisterTyresArgs : CommandArgsBase<RegisterTyresArgs.Response>
    {
        public int SessionId { get; set; }
        public int EventCompetitorId { get; set; }
        public TyreTypeInfo TyreType { get; set; }
        public string Engine { get; set; }

        public static readonly string Command = "REGTYRE";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
