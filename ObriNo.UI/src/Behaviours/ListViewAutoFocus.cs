/*
 * Attached property that names a TextBox inside a ListView item. Whenever the selection changes,
 * the handler searches the newly selected item's container for a TextBox with that name and
 * focuses it through FocusHelper.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Behaviours
{
    public class ListViewAutoFocus
    {
        public static readonly DependencyProperty AutoFocusElementNameProperty =
                           DependencyProperty.RegisterAttached("AutoFocusElementName",
                           typeof(string), typeof(ListView),
                           new FrameworkPropertyMetadata(string.Empty));
        public static void SetAutoFocusElementName(ListView listView, string value)
        {
            // The selection handler is attached inside this setter, so setting a name is what
            // wires up the focus behavior.
            listView.SelectionChanged += OnListViewSelectionChanged;

            listView.SetValue(AutoFocusElementNameProperty, value);
        }
        public static string GetAutoFocusElementName(ListView element)
        {
            return (string)element.GetValue(AutoFocusElementNameProperty);
        }

        private static void OnListViewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(sender is ListView lv))
                return;

            // With no selection, SelectedIndex is -1 and the container is null. The container is
            // also null for an item whose container hasn't been generated. In both cases
            // GetDescendantByType returns null and nothing is focused.
            ListViewItem item = (ListViewItem) lv.ItemContainerGenerator.ContainerFromIndex(lv.SelectedIndex);
            DependencyObject depObj = GetDescendantByType(item, typeof(System.Windows.Controls.TextBox), GetAutoFocusElementName(lv));

            if (depObj is System.Windows.Controls.TextBox textBox)
            {
                FocusHelper.Focus(textBox);
            }
        }

        public static Visual GetDescendantByType(Visual element, System.Type type, string name)
        {
            if (element == null) return null;

            // The type test is exact, so subclasses of the requested type don't match, and the
            // element's Name must equal the given name as well.
            if (element.GetType() == type)
            {
                if (element is FrameworkElement frameworkElement && frameworkElement.Name == name)
                {
                    return frameworkElement;
                }
            }
            Visual foundElement = null;
            // Applying the template first builds this element's templated children so they can be
            // searched even if the item hasn't been rendered yet.
            if (element is FrameworkElement)
            {
                ((FrameworkElement)element).ApplyTemplate();
            }

            // The search is depth-first, and the first match found in child order ends the loop.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                Visual visual = VisualTreeHelper.GetChild(element, i) as Visual;
                foundElement = GetDescendantByType(visual, type, name);
                if (foundElement != null)
                    break;
            }

            return foundElement;
        }
    }
}
