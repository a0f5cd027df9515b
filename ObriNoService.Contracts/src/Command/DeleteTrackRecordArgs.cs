/*
 * Request carrying a single TrackRecordId; its Response echoes the Command identifier and inherits
 * the base fields.
 */
namespace ObriNoService.Contracts.Command
{
    public class DeleteTrackRecordArgs : CommandArgsBase<DeleteTrackRecordArgs.Response>
    {
        public static readonly string Command = "DELTRKRCD";

        public int TrackRecordId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
