// Stand-in for Xceed.Wpf.Toolkit.ColorPicker and ColorItem (not served here): a combo box of the
// standard colours whose choice is SelectedColor.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Xceed.Wpf.Toolkit
{
    public class ColorItem
    {
        public ColorItem(Color? color, string name)
        {
            Color = color;
            Name = name;
        }

        public Color? Color { get; set; }

        public string Name { get; set; }

        public override string ToString()
        {
            return Name ?? Color?.ToString() ?? string.Empty;
        }
    }

    public class ColorPicker : ComboBox
    {
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register(nameof(SelectedColor), typeof(Color?), typeof(ColorPicker),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

        /// <summary>
        /// This is null until it is set here, so the list starts empty, while Xceed fills
        /// StandardColors with its standard palette by default.
        /// </summary>
        public static readonly DependencyProperty StandardColorsProperty =
            DependencyProperty.Register(nameof(StandardColors), typeof(ObservableCollection<ColorItem>), typeof(ColorPicker),
                new PropertyMetadata(null, (d, e) => ((ColorPicker)d).ItemsSource = (ObservableCollection<ColorItem>)e.NewValue));

        public Color? SelectedColor
        {
            get => (Color?)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        public ObservableCollection<ColorItem> StandardColors
        {
            get => (ObservableCollection<ColorItem>)GetValue(StandardColorsProperty);
            set => SetValue(StandardColorsProperty, value);
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (SelectedItem is ColorItem item)
            {
                SelectedColor = item.Color;
            }
        }

        private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var picker = (ColorPicker)d;
            if (picker.StandardColors == null)
            {
                return;
            }

            // A colour that is not in the list leaves the old item selected here, while Xceed's
            // picker can also show colours outside the list.
            foreach (var item in picker.StandardColors)
            {
                if (item.Color == (Color?)e.NewValue)
                {
                    picker.SelectedItem = item;
                    return;
                }
            }
        }
    }
}
