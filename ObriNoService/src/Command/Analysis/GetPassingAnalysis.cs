/*
 * Ties the passing-analysis command name to its argument, response and GetPassingAnalysisImpl
 * types.
 */
using ObriNoService.Contracts.Command.Analysis;

namespace ObriNoService.Command.Analysis
{
    public class GetPassingAnalysis : CommandBase<GetPassingAnalysisArgs, GetPassingAnalysisArgs.Response, GetPassingAnalysisImpl>
    {
        public override string Name => GetPassingAnalysisArgs.Command;
    }
}
