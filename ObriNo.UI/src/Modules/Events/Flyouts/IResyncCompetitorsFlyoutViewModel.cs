/*
 * Flyout contract whose asynchronous Show takes one event identifier.
 */
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Events.Flyouts
{
    public interface IResyncCompetitorsFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int eventId);
    }
}
