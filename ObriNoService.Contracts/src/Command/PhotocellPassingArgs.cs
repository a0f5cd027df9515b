/*
 * Identifies a photocell passing by its auxiliary input id within a session. The Response carries
 * only the echoed command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class PhotocellPassingArgs : CommandArgsBase<PhotocellPassingArgs.Response>
    {
        public int SessionId { get; set; }
        public long AuxInputId { get; set; }

        public static readonly string Command = "DSCDPCPSNG";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
