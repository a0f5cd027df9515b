using ObriNoService.Contracts.Command;

namespace ObriNoService.Command
{
    /// <summary>
    /// Binds the command name to its implementation type.
    /// </summary>
    public class ExportFiaIkrResults:
        CommandBase<ExportFiaIkrResultsArgs, ExportFiaIkrResultsArgs.Response, ExportFiaIkrResultsImpl>
    {
        public override string Name => ExportFiaIkrResultsArgs.Command;
    }
}
