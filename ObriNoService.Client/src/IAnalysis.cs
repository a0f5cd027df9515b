/*
 * Declares a single awaitable call that fetches passing analysis for the time window between the
 * two DateTime bounds.
 */
namespace ObriNoService.Client
{
    using System;
    using System.Threading.Tasks;
    using ObriNoService.Contracts.Command.Analysis;
    using ObriNoService.Utils;

    public interface IAnalysis
    {
        [WebSocketClientMethod]
        Task<GetPassingAnalysisArgs.Response> GetPassingAnalysis(DateTime from, DateTime to);
    }
}
