/*
 * Grid settings contract: Initialize asynchronously receives the event, its groups, a timing
 * service client and a print options flyout, and GenerateGrid synchronously yields race grid view
 * models.
 */
using ObriNo.UI.CommonViews.Flyouts;
using ObriNoService.Client;
using ObriNoService.Contracts.Dto;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObriNo.UI.GridWizard
{
    public interface IGridSettingsViewModel
    {
        IEnumerable<RaceGridViewModel> GenerateGrid();
        Task Initialize(int eventId, CompetitorGroupInfo[] groups, ITimingServiceClient timingServiceClient, IPrintOptionsFlyoutViewModel printOptionsFlyoutViewModel);
    }
}
