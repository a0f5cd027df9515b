/*
 * Partial flyout contract opened asynchronously for one event identifier.
 */
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events
{
    public partial interface IExportFiaIrkResultFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId);
    }
}
