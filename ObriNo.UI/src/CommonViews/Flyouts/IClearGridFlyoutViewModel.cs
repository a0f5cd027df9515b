namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for clearing the grid of a session.
    /// </summary>
    public interface IClearGridFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        void Show(int sessionId);
    }
}
