using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Icons
{
    /// <summary>
    /// Base of the small icons the views show: a glyph drawn as text in the icon's foreground.
    /// </summary>
    public abstract class IconControlBase : ContentControl
    {
        protected IconControlBase(string glyph)
        {
            Content = glyph;
            HorizontalContentAlignment = HorizontalAlignment.Center;
            VerticalContentAlignment = VerticalAlignment.Center;
        }
    }
}
