// Stand-in for MahApps.Metro.Controls.Dialogs message dialogs (not served here): the message is
// shown in a plain WPF message box over the window; OK or Yes answers Affirmative.
using System.Threading.Tasks;
using System.Windows;

namespace MahApps.Metro.Controls.Dialogs
{
    /// <summary>
    /// Dialogs shown as a blocking WPF MessageBox, so the task comes back already complete, unlike
    /// the MahApps in-window dialog.
    /// </summary>
    public enum MessageDialogResult
    {
        Canceled = -1,
        Negative = 0,
        Affirmative = 1,
        FirstAuxiliary,
        SecondAuxiliary
    }

    public enum MessageDialogStyle
    {
        Affirmative = 0,
        AffirmativeAndNegative = 1,
        AffirmativeAndNegativeAndSingleAuxiliary = 2,
        AffirmativeAndNegativeAndDoubleAuxiliary = 3
    }

    public class MetroDialogSettings
    {
        public string AffirmativeButtonText { get; set; } = "OK";

        public string NegativeButtonText { get; set; } = "Cancel";

        public string FirstAuxiliaryButtonText { get; set; }
    }

    public static class DialogManager
    {
        /// <summary>
        /// Settings are ignored, so custom button texts never show; auxiliary styles get Yes, No
        /// and Cancel, and Cancel answers FirstAuxiliary.
        /// </summary>
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            MessageBoxButton buttons;
            switch (style)
            {
                case MessageDialogStyle.Affirmative:
                    buttons = MessageBoxButton.OK;
                    break;
                case MessageDialogStyle.AffirmativeAndNegative:
                    buttons = MessageBoxButton.YesNo;
                    break;
                default:
                    buttons = MessageBoxButton.YesNoCancel;
                    break;
            }

            var answer = window != null
                ? MessageBox.Show(window, message, title, buttons)
                : MessageBox.Show(message, title, buttons);

            switch (answer)
            {
                case MessageBoxResult.OK:
                case MessageBoxResult.Yes:
                    return Task.FromResult(MessageDialogResult.Affirmative);
                case MessageBoxResult.No:
                    return Task.FromResult(MessageDialogResult.Negative);
                case MessageBoxResult.Cancel when style != MessageDialogStyle.Affirmative:
                    return Task.FromResult(style == MessageDialogStyle.AffirmativeAndNegative ? MessageDialogResult.Negative : MessageDialogResult.FirstAuxiliary);
                default:
                    return Task.FromResult(MessageDialogResult.Canceled);
            }
        }
    }
}
