/*
 * Flyout contract whose asynchronous Show takes a single championship identifier.
 */
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Championships.Flyouts
{
    public interface IEditChampionshipFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int championshipId);
    }
}
