/*
 * Flyout contract opened asynchronously with a whole EventInfo rather than an identifier.
 */
using ObriNoService.Contracts.Dto;
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events.Flyouts
{
   public  interface IAddClassFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(EventInfo eventInfo);
    }
}
