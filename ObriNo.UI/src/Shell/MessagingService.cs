/*
 * Wraps MahApps.Metro message dialogs around one stored MetroWindow. SetMainWindow must be called
 * before either Show method, because both call ShowMessageAsync on that window. Each returns the
 * dialog's task, which completes with the button the user pressed.
 */
using System.Threading.Tasks;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace ObriNo.UI.Shell
{
    /// <summary>
    /// Shows message and confirmation dialogs over the main window.
    /// </summary>
    public class MessagingService : IMessagingService
    {
        private MetroWindow _window;

        public void SetMainWindow(MetroWindow window)
        {
            _window = window;
        }

        public Task<MessageDialogResult> ShowMessageDialog(string title, string message)
        {
            return _window.ShowMessageAsync(title, message);
        }

        public Task<MessageDialogResult> ShowConfirmationDialog(
            string title,
            string message,
            string yesButtonText = "ok",
            string noButtonText = "cancel",
            string auxiliaryButtonText = null)
        {
            var settings = new MetroDialogSettings
            {
                AffirmativeButtonText = yesButtonText,
                NegativeButtonText = noButtonText,
                FirstAuxiliaryButtonText = auxiliaryButtonText
            };

            // A null auxiliary text gives a two-button dialog. Any other value, even an empty
            // string, adds a third, auxiliary button.
            var style = auxiliaryButtonText == null
                ? MessageDialogStyle.AffirmativeAndNegative
                : MessageDialogStyle.AffirmativeAndNegativeAndSingleAuxiliary;

            return _window.ShowMessageAsync(title, message, style, settings);
        }
    }
}
