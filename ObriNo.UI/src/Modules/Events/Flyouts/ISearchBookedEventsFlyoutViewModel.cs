/*
 * Flyout contract given a promoter and a date range, plus a search callback taking the same three
 * kinds of value and returning a Task.
 */
using ObriNoService.Contracts.Dto;
using ObriNoService.Contracts.Dto.Import;
using System;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    public interface ISearchBookedEventsFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int promoterId, DateTime from, DateTime to, Func<int, DateTime, DateTime, Task> searchCallback);
    }
}
