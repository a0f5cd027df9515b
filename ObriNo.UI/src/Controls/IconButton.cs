using System.Windows.Controls;

namespace ObriNo.UI.Controls
{
    /// <summary>
    /// The button the views use for their commands; it runs the view model method of its name.
    /// </summary>
    public class IconButton : Button
    {
    }
}
