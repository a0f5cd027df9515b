/*
 * Registers the CSV results export command and binds it to ExportCsvResultsImpl.
 */
using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    public class ExportCsvResults : CommandBase<ExportCsvResultsArgs, ExportCsvResultsArgs.Response, ExportCsvResultsImpl>
    {
        public override string Name { get { return ExportCsvResultsArgs.Command; } }
    }
}
