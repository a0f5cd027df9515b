/*
 * Flyout contract opened asynchronously with only an event identifier.
 */
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive.Flyouts
{
    public interface IEditArriveAndDriveEventInfoFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId);
    }
}
