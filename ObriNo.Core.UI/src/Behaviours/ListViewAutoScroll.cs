/*
 * Registers an attached ScrollDirection setting of type Orientation that any DependencyObject can
 * carry, with typed get and set accessors; only the setting itself is kept here.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.Core.UI.Behaviours
{
    /// <summary>
    /// Attached settings of a list that scrolls itself to new rows.
    /// </summary>
    public static class ListViewAutoScroll
    {
        /// <summary>
        /// An element never given a value reads Horizontal.
        /// </summary>
        public static readonly DependencyProperty ScrollDirectionProperty =
            DependencyProperty.RegisterAttached("ScrollDirection", typeof(Orientation), typeof(ListViewAutoScroll),
                new PropertyMetadata(Orientation.Horizontal));

        public static Orientation GetScrollDirection(DependencyObject obj)
        {
            return (Orientation)obj.GetValue(ScrollDirectionProperty);
        }

        public static void SetScrollDirection(DependencyObject obj, Orientation value)
        {
            obj.SetValue(ScrollDirectionProperty, value);
        }
    }
}
