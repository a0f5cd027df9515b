using System.Threading.Tasks;
using RaceManagement.Core.Model;

namespace ObriNoService.Integrations.Import
{
    /// <summary>
    /// Follows booking changes of the promoters that push them, and sends results back.
    /// </summary>
    public interface IImportClientListener
    {
        void Initialize();

        Task OnEventCompetitorsChanged(Promoter promoter, string externalEventId, int? eventId = null);
    }
}
