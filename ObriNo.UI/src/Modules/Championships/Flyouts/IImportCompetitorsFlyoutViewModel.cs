/*
 * Flyout contract opened asynchronously with only a championship identifier.
 */
using System.Threading.Tasks;

namespace ObriNo.UI.Modules.Championships.Flyouts
{
    public interface IImportCompetitorsFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show(int championshipId);
    }
}
