namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Flyout for sending a text to the e-flags.
    /// </summary>
    public interface IEflagTextFlyoutViewModel : Infrastructure.IFlyoutBaseViewModel
    {
        void Show();
    }
}
