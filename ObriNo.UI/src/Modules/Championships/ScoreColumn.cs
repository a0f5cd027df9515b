/*
 * Defines a DataGrid text column whose display cells show the bound value through
 * ScoreInfoValueConverter and take the ScoreCellStyle resource. As in EditableNumericColumn, the
 * column binding feeds the element's DataContext and Text is then bound to that DataContext
 * through the converter, so the raw bound value reaches it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ObriNo.UI.Modules.Championships
{
    public class ScoreColumn : DataGridTextColumn
    {
        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            FrameworkElement element = base.GenerateElement(cell, dataItem);

            BindingBase binding = Binding;
            if (binding != null)
            {

                // Bind the element's DataContext to the column's binding
                BindingOperations.SetBinding(element, FrameworkElement.DataContextProperty, binding);
                // Then display that DataContext through the converter
                BindingOperations.SetBinding(element, TextBlock.TextProperty, new Binding { Converter = ScoreInfoValueConverter.Instance });

                // TryFindResource looks up from the owning grid; if the key is missing or is not a
                // Style, the element's Style is set to null.
                element.Style = DataGridOwner.TryFindResource("ScoreCellStyle") as Style;
            }

            return element;
        }
    }
}
