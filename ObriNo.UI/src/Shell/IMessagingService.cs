/*
 * Dialog service built on MahApps.Metro. SetMainWindow sets the MetroWindow used for dialogs. Both
 * show methods return the MessageDialogResult asynchronously, and the confirmation dialog can
 * carry a third, auxiliary button.
 */
using System.Threading.Tasks;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace ObriNo.UI.Shell
{
    public interface IMessagingService
    {
        void SetMainWindow(MetroWindow window);

        Task<MessageDialogResult> ShowMessageDialog(string title, string message);

        Task<MessageDialogResult> ShowConfirmationDialog(
            string title,
            string message,
            string yesButtonText = "ok",
            string noButtonText = "cancel",
            string auxiliaryButtonText = null);
    }
}
