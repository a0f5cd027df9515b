/*
 * Attached property that makes a DataGrid cell take focus and selection as soon as it is clicked
 * or receives keyboard focus. Setting Enabled to true subscribes two handlers on the grid. Each
 * handler walks up the visual tree from the event's original source to the enclosing DataGridCell
 * and passes that cell to EnableCellEdit. EnableCellEdit focuses the cell, then selects either the
 * cell or its row depending on the grid's SelectionUnit.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ObriNo.UI.Behaviours
{
    public class DataGridSingleClickEdit
    {
        public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached("Enabled",
            typeof(bool), typeof(DataGrid), new PropertyMetadata(false, OnEnabledChanged));

        private static void OnEnabledChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var dataGrid = (DataGrid)dependencyObject;
            if (true.Equals(e.NewValue))
            {
                dataGrid.PreviewMouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs args)
                {
                    var source = args.OriginalSource as DependencyObject;
                    // Clicks usually land on an inner element of the cell, so parents are walked
                    // until a DataGridCell or the root is reached. Source ends up null when the
                    // press was outside any cell, for example on a column header.
                    while (source != null && (source is DataGridCell) == false )
                    {
                        source = VisualTreeHelper.GetParent(source);
                    }

                    if (source != null)
                    {
                        EnableCellEdit(source as DataGridCell);
                    }
                };

                // Does the same walk for keyboard focus, so tabbing into a cell gets the same
                // treatment as clicking it.
                dataGrid.GotKeyboardFocus += delegate(object sender, KeyboardFocusChangedEventArgs args)
                {
                    var source = args.OriginalSource as DependencyObject;
                    while (source != null && (source is DataGridCell) == false )
                    {
                        source = VisualTreeHelper.GetParent(source);
                    }

                    if (source != null)
                    {
                        EnableCellEdit(source as DataGridCell);
                    }
                };
            }
        }

        public static bool GetEnabled(DataGrid instance)
        {
            return (bool)instance.GetValue(EnabledProperty);
        }

        public static void SetEnabled(DataGrid instance, bool value)
        {
            instance.SetValue(EnabledProperty, value);
        }

        private static void EnableCellEdit(DataGridCell cell)
        {
            // Cells that are already editing or are read-only are left untouched.
            if (cell != null && cell.IsEditing == false && cell.IsReadOnly == false)
            {
                // Calling Focus raises GotKeyboardFocus on the grid, which re-enters this method
                // for the same cell. On that second pass the IsFocused and IsSelected checks stop
                // it from doing anything again.
                if (cell.IsFocused == false)
                {
                    cell.Focus();
                }
                var dataGrids = FindVisualParent<DataGrid>(cell);
                if (dataGrids != null)
                {
                    // Under Cell or CellOrRowHeader selection the cell itself is selected. Under
                    // FullRow selection the containing row is selected instead.
                    if (dataGrids.SelectionUnit != DataGridSelectionUnit.FullRow)
                    {
                        if (cell.IsSelected == false)
                        {
                            cell.IsSelected = true;
                        }
                    }
                    else
                    {
                        var row = FindVisualParent<DataGridRow>(cell);
                        if (row != null && row.IsSelected == false)
                        {
                            row.IsSelected = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the element itself if it is already a T, otherwise the nearest visual ancestor
        /// of type T. Returns null once the walk reaches the root or a parent that is not a
        /// UIElement.
        /// </summary>
        private static T FindVisualParent<T>(UIElement element) where T : UIElement
        {
            UIElement parent = element;
            while (parent != null)
            {
                var correctlyTyped = parent as T;
                if (correctlyTyped != null)
                {
                    return correctlyTyped;
                }
                parent = VisualTreeHelper.GetParent(parent) as UIElement;
            }
            return null;
        }
    }
}
