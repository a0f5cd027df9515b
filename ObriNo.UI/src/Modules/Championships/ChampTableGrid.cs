/*
 * Replaces the columns the DataGrid generates on its own, so a championship table shows score
 * cells and editable penalty or tiebreak cells while every other column stays read-only. Columns
 * for properties of type ScoreInfoViewModel become ScoreColumn instances whose binding goes
 * through ScoreInfoValueConverter. Properties named "Tiebreak" or "Penalty" become
 * EditableNumericColumn instances using NullableShortConverter. Each new column takes over the
 * generated column's binding, user options, fonts and any non-null styles or templates. Its header
 * is wrapped in a HeaderData object.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using ObriNo.UI.Converters;

namespace ObriNo.UI.Modules.Championships
{
	public class ChampTableGrid : DataGrid
	{
		/// <summary>
		/// Registered as a dependency property, so the cell template can be set from XAML or
		/// through a style or binding.
		/// </summary>
		public static readonly DependencyProperty ScoreCellTemplateProperty =
			DependencyProperty.Register("ScoreCellTemplate", typeof(DataTemplate), typeof(ChampTableGrid));

		public DataTemplate ScoreCellTemplate
		{
			get { return (DataTemplate)GetValue(ScoreCellTemplateProperty); }
			set { SetValue(ScoreCellTemplateProperty, value); }
		}

		protected override void OnAutoGeneratingColumn(DataGridAutoGeneratingColumnEventArgs e)
		{
			// The type test runs before the name test, so a score property named Tiebreak or
			// Penalty still becomes a score column.
			if (e.PropertyType == typeof(ScoreInfoViewModel))
			{
				var ogCol = e.Column as DataGridTextColumn;
				var newCol = new ScoreColumn
				{
					Binding = ogCol.Binding,
					CanUserReorder = ogCol.CanUserReorder,
					CanUserResize = ogCol.CanUserResize,
					CanUserSort = ogCol.CanUserSort,
					ClipboardContentBinding = ogCol.ClipboardContentBinding,
					DragIndicatorStyle = ogCol.DragIndicatorStyle,
					FontFamily = ogCol.FontFamily,
					FontSize = ogCol.FontSize,
					FontStyle = ogCol.FontStyle,
					FontWeight = ogCol.FontWeight,
					Header = new HeaderData() { Heading = ogCol.Header.ToString() },
				};

				// Only non-null styles are carried over, so the new column keeps its own defaults
				// wherever the generated one had none.
				if (ogCol.CellStyle != null)
					newCol.CellStyle = ogCol.CellStyle;

				if (ogCol.EditingElementStyle != null)
					newCol.EditingElementStyle = ogCol.EditingElementStyle;

				if (ogCol.ElementStyle != null)
					newCol.ElementStyle = ogCol.ElementStyle;

				if (ogCol.HeaderStyle != null)
					newCol.HeaderStyle = ogCol.HeaderStyle;

				if (ogCol.HeaderTemplate != null)
					newCol.HeaderTemplate = ogCol.HeaderTemplate;

				if (ogCol.HeaderTemplateSelector != null)
					newCol.HeaderTemplateSelector = ogCol.HeaderTemplateSelector;

				//Set bindings
				var binding = (Binding)newCol.Binding;
				// The converter, mode and validation flags are set on the same Binding object that
				// was taken from the generated column.
				binding.Converter = ScoreInfoValueConverter.Instance;
				// A generated column marked read-only gets a one-way binding, so edits are never
				// written back to the source.
				binding.Mode = ogCol.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay;
				// With both flags set, exceptions thrown while writing the value and errors
				// reported through IDataErrorInfo mark the cell as invalid.
				binding.ValidatesOnExceptions = true;
				binding.ValidatesOnDataErrors = true;

				//Done
				e.Column = newCol;
			}
			else if (e.PropertyName == "Tiebreak" || e.PropertyName == "Penalty")
			{
				var ogCol = e.Column as DataGridTextColumn;
				var newCol = new EditableNumericColumn
				{
					Binding = ogCol.Binding,
					CanUserReorder = ogCol.CanUserReorder,
					CanUserResize = ogCol.CanUserResize,
					CanUserSort = ogCol.CanUserSort,
					ClipboardContentBinding = ogCol.ClipboardContentBinding,
					DragIndicatorStyle = ogCol.DragIndicatorStyle,
					FontFamily = ogCol.FontFamily,
					FontSize = ogCol.FontSize,
					FontStyle = ogCol.FontStyle,
					FontWeight = ogCol.FontWeight,
					IsReadOnly = false,
					Header = new HeaderData() { Heading = ogCol.Header.ToString() },
				};

				if (ogCol.CellStyle != null)
					newCol.CellStyle = ogCol.CellStyle;

				if (ogCol.EditingElementStyle != null)
					newCol.EditingElementStyle = ogCol.EditingElementStyle;

				if (ogCol.ElementStyle != null)
					newCol.ElementStyle = ogCol.ElementStyle;

				if (ogCol.HeaderStyle != null)
					newCol.HeaderStyle = ogCol.HeaderStyle;

				if (ogCol.HeaderTemplate != null)
					newCol.HeaderTemplate = ogCol.HeaderTemplate;

				if (ogCol.HeaderTemplateSelector != null)
					newCol.HeaderTemplateSelector = ogCol.HeaderTemplateSelector;

				//Set bindings
				var binding = (Binding)newCol.Binding;
				binding.Converter = NullableShortConverter.Instance;
				binding.Mode = ogCol.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay;
				binding.ValidatesOnExceptions = true;
				binding.ValidatesOnDataErrors = true;

				//Done
				e.Column = newCol;
			}
			else
			{
				// Every column that is neither a score nor Tiebreak or Penalty is locked against
				// editing.
				e.Column.IsReadOnly = true;
			}

			// The base call runs after the swap, so AutoGeneratingColumn handlers receive the
			// replacement column.
			base.OnAutoGeneratingColumn(e);
		}
	}
}
