using System.Windows.Controls;

namespace ObriNo.UI.Controls
{
    /// <summary>
    /// A text box for a time.
    /// </summary>
    public class TimeEditControl : TextBox
    {
    }
}
