/*
 * Flyout contract sharing its name with the championships one but in another namespace, taking an
 * event identifier and a championship list.
 */
using ObriNoService.Contracts.Dto;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events.Flyouts.Import
{
    public interface IImportCompetitorsFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId, List<EventChampionshipInfo> championships);
    }
}
