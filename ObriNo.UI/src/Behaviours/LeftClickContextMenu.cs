/*
 * Attached Enabled property that opens an element's ContextMenu on a left mouse press and places
 * the menu against that element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObriNo.UI.Behaviours
{
    public class LeftClickContextMenu
    {
        private static readonly DependencyProperty ClickOpensContextMenuProperty = DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(LeftClickContextMenu), new PropertyMetadata(HandlePropertyChanged));

        public static bool GetEnabled(DependencyObject obj)
        {
            return (bool)obj.GetValue(ClickOpensContextMenuProperty);
        }

        public static void SetEnabled(DependencyObject obj, bool value)
        {
            obj.SetValue(ClickOpensContextMenuProperty, value);
        }

        private static void HandlePropertyChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            // Removing the handler before adding it leaves one subscription per element however
            // often the value changes, including changes to false. The handler rereads the
            // property on every press to decide whether to act.
            if (obj is FrameworkElement)
            {
                (obj as FrameworkElement).PreviewMouseLeftButtonDown -= ExecuteMouseDown;
                (obj as FrameworkElement).PreviewMouseLeftButtonDown += ExecuteMouseDown;
            }
        }

        private static void ExecuteMouseDown(object sender, MouseButtonEventArgs args)
        {
            bool enabled = (bool)(sender as DependencyObject).GetValue(ClickOpensContextMenuProperty);
            if (enabled && sender is FrameworkElement element)
            {
                if (element.ContextMenu != null)
                {
                    element.ContextMenu.IsOpen = true;
                    element.ContextMenu.PlacementTarget = element;

                    // Marking the press handled stops the left click from reaching the element's
                    // normal mouse-down handling once the menu has opened.
                    args.Handled = true;
                }
            }
        }
    }
}
