// Stand-in for MahApps.Metro.Controls.ToggleSwitch (not served here): a check box with a header;
// IsCheckedChanged is raised when IsChecked changes.
using System;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A CheckBox that keeps the CheckBox template, so Header is stored but never drawn, unlike the
    /// MahApps ToggleSwitch.
    /// </summary>
    public class ToggleSwitch : CheckBox
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(nameof(Header), typeof(object), typeof(ToggleSwitch), new PropertyMetadata(null));

        static ToggleSwitch()
        {
            IsCheckedProperty.OverrideMetadata(typeof(ToggleSwitch), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsCheckedChanged));
        }

        public object Header
        {
            get => GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public event EventHandler IsCheckedChanged;

        private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var toggle = (ToggleSwitch)d;
            toggle.IsCheckedChanged?.Invoke(toggle, EventArgs.Empty);
        }
    }
}
