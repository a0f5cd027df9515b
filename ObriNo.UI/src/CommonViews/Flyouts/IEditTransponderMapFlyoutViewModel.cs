using System.Threading.Tasks;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for editing the transponder map.
    /// </summary>
    public interface IEditTransponderMapFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        Task Show();
    }
}
