/*
 * Flyout contract opened asynchronously with an EventInfo, one EventChampionshipInfo and an array
 * of competitor groups.
 */
using ObriNoService.Contracts.Dto;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    public interface IEditClassFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(EventInfo eventInfo, EventChampionshipInfo championship, CompetitorGroupInfo[] groups);
    }
}
