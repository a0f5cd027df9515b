using System.Windows.Controls;

namespace ObriNo.UI.Controls
{
    /// <summary>
    /// Shows a status message as its text.
    /// </summary>
    public class Message : TextBlock
    {
        public Message()
        {
            TextWrapping = System.Windows.TextWrapping.Wrap;
        }
    }
}
