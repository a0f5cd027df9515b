using System;
using System.Threading.Tasks;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

namespace ObriNo.Core.UI.Infrastructure
{
    /// <summary>
    /// Shows message dialogs over the window registered by RegisterWindow, on that window's
    /// thread.
    /// </summary>
    public class Dialog : IDialog
    {
        private static MetroWindow _window;

        /// <summary>
        /// The shell registers itself here when it is created; dialogs shown before that have no
        /// owner window.
        /// </summary>
        public static void RegisterWindow(MetroWindow window)
        {
            _window = window;
        }

        public Task<MessageDialogResult> ShowMessageAsync(string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            var window = _window;
            if (window == null || window.Dispatcher.CheckAccess())
            {
                return window.ShowMessageAsync(title, message, style, settings);
            }

            return window.Dispatcher.Invoke(new Func<Task<MessageDialogResult>>(() => window.ShowMessageAsync(title, message, style, settings)));
        }
    }
}
