// Stand-in for MahApps.Metro.Controls.NumericUpDown (not served here): a text box holding a number
// kept between Minimum and Maximum; ValueChanged is raised when Value changes.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A TextBox whose text is parsed with the current culture into Value, which is clamped to
    /// Minimum and Maximum and written back as text. Unlike MahApps, it has no up and down buttons,
    /// so only typing or a binding changes the number.
    /// </summary>
    public class NumericUpDown : TextBox
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double?), typeof(NumericUpDown),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MinValue));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MaxValue));

        public static readonly RoutedEvent ValueChangedEvent =
            EventManager.RegisterRoutedEvent(nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<double?>), typeof(NumericUpDown));

        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public event RoutedPropertyChangedEventHandler<double?> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            // Text that neither parses nor is blank leaves Value unchanged.
            if (double.TryParse(Text, NumberStyles.Any, CultureInfo.CurrentCulture, out var value))
            {
                Value = value;
            }
            else if (string.IsNullOrWhiteSpace(Text))
            {
                Value = null;
            }
        }

        private static object CoerceValue(DependencyObject d, object value)
        {
            var control = (NumericUpDown)d;
            return value is double number ? Math.Max(control.Minimum, Math.Min(control.Maximum, number)) : value;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (NumericUpDown)d;
            var text = ((double?)e.NewValue)?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
            if (control.Text != text && !(double.TryParse(control.Text, NumberStyles.Any, CultureInfo.CurrentCulture, out var current) && current.Equals(e.NewValue)))
            {
                control.Text = text;
            }

            control.RaiseEvent(new RoutedPropertyChangedEventArgs<double?>((double?)e.OldValue, (double?)e.NewValue, ValueChangedEvent));
        }
    }
}
