using System.Threading.Tasks;
using MahApps.Metro.Controls.Dialogs;

namespace ObriNo.Core.UI.Infrastructure
{
    /// <summary>
    /// Shows message dialogs over the registered main window.
    /// </summary>
    public interface IDialog
    {
        Task<MessageDialogResult> ShowMessageAsync(string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null);
    }
}
