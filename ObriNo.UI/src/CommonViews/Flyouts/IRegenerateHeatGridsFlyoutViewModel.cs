/*
 * Flyout contract shown synchronously for an event and its competitor groups, with an asynchronous
 * heat grid print callback.
 */
using ObriNo.UI.Infrastructure;
using ObriNoService.Contracts.Dto;
using System;
using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public interface IRegenerateHeatGridsFlyoutViewModel : IFlyoutBaseViewModel
    {
        void Show(int eventId, CompetitorGroupInfo[] groups, Func<Task> printHeatGrids);
    }
}
