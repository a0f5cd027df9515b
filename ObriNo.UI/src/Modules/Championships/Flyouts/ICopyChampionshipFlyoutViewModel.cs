/*
 * Flyout contract opened asynchronously for one championship identifier.
 */
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Championships.Flyouts
{
    public interface ICopyChampionshipFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int championshipId);
    }
}
