/*
 * Adds spreadsheet-style editing to a ListView whose rows hold TextBoxes: clicking a row selects
 * it, Return/Down and Up move the selection, and focus follows into the TextBox with the same name
 * in the new row. Selection changes also decide which row's TextBoxes write their text back to
 * their binding source when they lose focus. All handlers are static and attached by SetEnabled,
 * and they share state only through the ListView and its generated row containers. The two
 * visual-tree search helpers serve both the focus move and the LostFocus wiring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObriNo.UI.Infrastructure;


namespace ObriNo.UI.Behaviours
{
    public class ListViewEdit
    {
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(ListView),
                                                new FrameworkPropertyMetadata(false));

        /// <summary>
        /// The four handlers are attached whatever value is passed, and each call adds them again.
        /// </summary>
        public static void SetEnabled(ListView listView, bool value)
        {
            listView.PreviewKeyDown += HandleListViewNavigation;
            listView.PreviewMouseLeftButtonUp += SelectRowOnClick;
            listView.PreviewMouseDoubleClick += PreventDoubleClickBubblingOnTextBox;
            listView.SelectionChanged += OnSelectionChanged;

            listView.SetValue(EnabledProperty, value);
        }

        private static void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListView listView)
            {
                // For rows leaving the selection, a focused TextBox has its text committed before
                // its LostFocus hook is removed, so an edit in progress is kept when the user
                // moves to another row.
                if (e.RemovedItems != null)
                    foreach (var item in e.RemovedItems)
                    {
                        // ContainerFromItem gives null for rows whose container is not generated,
                        // and the pattern test then skips them.
                        if (listView.ItemContainerGenerator.ContainerFromItem(item) is Visual container)
                            foreach (var element in GetDescendantsByType(container, typeof(TextBox)).OfType<TextBox>())
                            {
                                if (element.IsFocused)
                                    OnLostFocus(element, null);
                                element.LostFocus -= OnLostFocus;
                            }
                    }

                if (e.AddedItems != null)
                    foreach (var item in e.AddedItems)
                    {
                        // Only TextBoxes in selected rows get the hook, so leaving one writes its
                        // text to the source.
                        if (listView.ItemContainerGenerator.ContainerFromItem(item) is Visual container)
                            foreach (var element in GetDescendantsByType(container, typeof(TextBox)).OfType<TextBox>())
                                element.LostFocus += OnLostFocus;
                    }
            }
        }

        private static void OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Called with null event args from OnSelectionChanged, so only sender is used.
            var bindingExpression = (sender as TextBox).GetBindingExpression(TextBox.TextProperty);

            // The null check skips TextBoxes whose Text has no binding.
            bindingExpression?.UpdateSource();
        }

        public static bool GetEnabled(ListView element)
        {
            return (bool)element.GetValue(EnabledProperty);
        }

        private static void PreventDoubleClickBubblingOnTextBox(object sender, MouseButtonEventArgs e)
        {
            // The double-click source is matched by its runtime type name, and handling it stops
            // the event before it reaches the ListView.
            if (e.OriginalSource != null &&
                e.OriginalSource.GetType().Name == "TextBoxView")
                e.Handled = true;
        }

        private static void SelectRowOnClick(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is ListView listView))
                return;
            if (e.OriginalSource is DependencyObject source)
            {
                DependencyObject parent = source;
                // Walks up from the clicked element to the nearest row presenter, so a click
                // inside a row's TextBox still selects that row; if none is found, selection is
                // left unchanged.
                while (parent != null)
                {
                    if (parent is GridViewRowPresenter)
                    {
                        var currRow = parent as GridViewRowPresenter;
                        // Maps the row's item to its container and then to its index; for example,
                        // a click in the third row's TextBox selects index 2.
                        var indx = listView.ItemContainerGenerator.IndexFromContainer(
                            listView.ItemContainerGenerator.ContainerFromItem(currRow.Content));
                        listView.SelectedIndex = indx;
                        return;
                    }

                    parent = VisualTreeHelper.GetParent(parent);
                }
            }
        }

        private static void HandleListViewNavigation(object sender, KeyEventArgs e)
        {
            var textBox = e.OriginalSource as TextBox;
            if (sender is ListView)
            {
                var listView = sender as ListView;
                var selectedIndex = (sender as ListView).SelectedIndex;

                // Falls back to searching Items when SelectedIndex is negative but an item is
                // still selected.
                if (selectedIndex < 0 && (sender as ListView).SelectedItem != null)
                    selectedIndex = listView.Items.IndexOf(listView.SelectedItem);

                switch (e.Key)
                {
                    case Key.Return:
                    case Key.Down:
                        {
                            // Only an index greater than Items.Count skips the move; with 5 items
                            // and index 4, Down sets index 5.
                            if (selectedIndex > listView.Items.Count)
                                break;

                            listView.SelectedIndex = selectedIndex + 1;
                        }
                        break;
                    case Key.Up:
                        {
                            // At index 0, Up leaves the selection as it is.
                            if (selectedIndex > 0)
                                listView.SelectedIndex = selectedIndex - 1;
                        }
                        break;
                }

                // Focus moves only when the key came from a TextBox and the selection actually
                // changed.
                if (textBox != null && listView.SelectedIndex != selectedIndex)
                {
                    // Looks in the new row for a TextBox with the same Name as the one that had
                    // focus, so editing stays in the same column.
                    var box =
                        GetDescendantByType(
                                            (ListViewItem)listView.ItemContainerGenerator.ContainerFromIndex(
                                                                                                listView.SelectedIndex),
                                            typeof(TextBox), textBox.Name) as TextBox;
                    if (box != null)
                        FocusHelper.Focus(box);
                }
            }
        }

        /// <summary>
        /// Depth-first search that returns the first element of the given type whose Name equals
        /// name, checking the element itself before its children.
        /// </summary>
        public static Visual GetDescendantByType(Visual element, Type type, string name)
        {
            if (element == null)
                return null;

            if (type.IsInstanceOfType(element))
            {
                var fe = element as FrameworkElement;

                if (fe != null && fe.Name == name)
                    return fe;
            }

            Visual foundElement = null;

            // Applying the template first makes templated children exist before they are counted.
            if (element is FrameworkElement)
                (element as FrameworkElement).ApplyTemplate();

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var visual = VisualTreeHelper.GetChild(element, i) as Visual;
                foundElement = GetDescendantByType(visual, type, name);

                if (foundElement != null)
                    break;
            }

            return foundElement;
        }

        /// <summary>
        /// Collects every match, including element itself, in depth-first order; gives null only
        /// for a null element.
        /// </summary>
        public static List<Visual> GetDescendantsByType(Visual element, Type type)
        {
            var visuals = new List<Visual>();
            if (element == null)
                return null;

            if (type.IsInstanceOfType(element))
            {
                var fe = element as FrameworkElement;

                if (fe != null)
                    visuals.Add(fe);
            }

            if (element is FrameworkElement)
                (element as FrameworkElement).ApplyTemplate();

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                var visual = VisualTreeHelper.GetChild(element, i) as Visual;
                var foundElement = GetDescendantsByType(visual, type);

                // A null child gives null, which is skipped here.
                if (foundElement != null)
                    visuals.AddRange(foundElement);
            }

            return visuals;
        }
    }
}
