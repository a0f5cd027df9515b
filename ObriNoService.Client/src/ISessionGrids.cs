/*
 * Declares grid calls for one session: randomizing, reversing or setting championship order, each
 * with a split-by-class flag, and applying a grid change. Every call sends the session's
 * competitors as an array with the session id.
 */
namespace ObriNoService.Client
{
    using System.Threading.Tasks;

    using ObriNoService.Contracts.Command.SessionGrids;
    using ObriNoService.Contracts.Dto;
    using ObriNoService.Utils;

    public interface ISessionGrids
    {
        [WebSocketClientMethod]
        Task<RandomizeSessionGridArgs.Response> RandomizeGrid(int sessionId, SessionCompetitorInfo[] sessionCompetitors, bool splitGridByClass);

        [WebSocketClientMethod]
        Task<ReverseSessionGridArgs.Response> ReverseGrid(int sessionId, SessionCompetitorInfo[] sessionCompetitors, bool splitGridByClass);

        [WebSocketClientMethod]
        Task<SetGridInChampOrderArgs.Response> SetGridInChampOrder(int sessionId, SessionCompetitorInfo[] sessionCompetitors, bool splitGridByClass);

        /// <summary>
        /// Unlike the other three calls, this one takes no splitGridByClass flag.
        /// </summary>
        [WebSocketClientMethod]
        Task<ApplyGridChangeArgs.Response> ApplyGridChange(int sessionId, SessionCompetitorInfo[] sessionCompetitors);
    }
}
