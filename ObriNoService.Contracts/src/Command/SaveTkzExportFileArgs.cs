/*
 * Asks for the export file of one event. The reply returns the file's contents as raw bytes in
 * FileData, leaving the saving to the caller.
 */
namespace ObriNoService.Contracts.Command
{
    public class SaveTkzExportFileArgs : CommandArgsBase<SaveTkzExportFileArgs.Response>
    {
        public int EventId { get; set; }

        public static readonly string Command = "SAVTKZEXPTFILE";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public byte[] FileData { get; set; }
        }
    }
}
