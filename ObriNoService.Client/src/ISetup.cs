namespace ObriNoService.Client
{
    using System.Threading.Tasks;

    using ObriNo.Core.Enums;
    using ObriNoService.Contracts.Command;
    using ObriNoService.Contracts.Command.Setup;
    using ObriNoService.Utils;

    public interface ISetup
    {
        /// <summary>
        /// The jalnotia and ams groups take the same fields, except that the ams group has no site
        /// field; the parameter order must match the service.
        /// </summary>
        [WebSocketClientMethod]
        Task<ApplyInitialSettingsArgs.Response> ApplyInitialSettings(
            bool useForCompetition, bool useForRental,
            string jalnotiaName, string jalnotiaLiveTimingSite, string jalnotiaResultsSite, short jalnotiaResultSiteId, string jalnotiaResultsToken, string jalnotiaSite, string jalnotiaToken,
            string amsName, string amsLiveTimingSite, string amsResultsSite, short amsResultSiteId, string amsResultsToken, string amsToken,
            bool useTxMap, KartAssignmentType kartAssignmentType);
    }
}
