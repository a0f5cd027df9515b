/*
 * Defines a DataGrid text column whose display cells show the bound value through
 * NullableShortConverter. GenerateElement binds the element's DataContext with the column binding,
 * then binds Text to that DataContext through the converter, so the converter receives the raw
 * bound value. Editing elements are left to the base column.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ObriNo.UI.Converters;

namespace ObriNo.UI.Modules.Championships
{
    public class EditableNumericColumn : DataGridTextColumn
    {
        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            FrameworkElement element = base.GenerateElement(cell, dataItem);

            BindingBase binding = Binding;
            // Without a column binding, the base element is returned unchanged.
            if (binding != null)
            {

                // Bind the element's DataContext to the column's binding
                BindingOperations.SetBinding(element, FrameworkElement.DataContextProperty, binding);
                // Then display that DataContext through the converter
                BindingOperations.SetBinding(element, TextBlock.TextProperty, new Binding { Converter = NullableShortConverter.Instance });
            }

            return element;
        }
    }
}
