/*
 * Request naming an event; the Response returns a FilePath string, null until the handler sets it.
 */
namespace ObriNoService.Contracts.Command
{
    public class ExportCsvResultsArgs : CommandArgsBase<ExportCsvResultsArgs.Response>
    {
        public static readonly string Command = "EXPCSVRES";

        public int EventId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public string FilePath { get; set; }
        }
    }
}
