namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for editing the auto print interval of a session.
    /// </summary>
    public interface IEditAutoPrintOptionsFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        void Show(int sessionId, short autoPrintInterval);
    }
}
