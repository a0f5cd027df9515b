// Stand-in for MahApps.Metro.Controls.Flyout (not served here): a headed panel shown while IsOpen
// is set, placed against the side its Position names; its close button runs CloseCommand.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A headed content control that IsOpen shows and hides through Visibility alone, aligned to
    /// the side Position names, with a close button bound to CloseCommand. Unlike MahApps, it opens
    /// and closes at once, with no slide animation. The constructor sets Left alignment itself
    /// because the Position callback runs only on a change, never for the default Left.
    /// </summary>
    public class Flyout : HeaderedContentControl
    {
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(Flyout),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));

        public static readonly DependencyProperty PositionProperty =
            DependencyProperty.Register(nameof(Position), typeof(Position), typeof(Flyout), new PropertyMetadata(Position.Left, OnPositionChanged));

        public static readonly DependencyProperty CloseCommandProperty =
            DependencyProperty.Register(nameof(CloseCommand), typeof(ICommand), typeof(Flyout), new PropertyMetadata(null));

        private static readonly ControlTemplate HeaderWithCloseButton = CreateTemplate();

        public Flyout()
        {
            Visibility = Visibility.Collapsed;
            HorizontalAlignment = HorizontalAlignment.Left;
            Template = HeaderWithCloseButton;
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public Position Position
        {
            get => (Position)GetValue(PositionProperty);
            set => SetValue(PositionProperty, value);
        }

        public ICommand CloseCommand
        {
            get => (ICommand)GetValue(CloseCommandProperty);
            set => SetValue(CloseCommandProperty, value);
        }

        /// <summary>
        /// The header with a close button on its right, above the content.
        /// </summary>
        private static ControlTemplate CreateTemplate()
        {
            var closeButton = new FrameworkElementFactory(typeof(Button));
            closeButton.SetValue(DockPanel.DockProperty, Dock.Right);
            closeButton.SetValue(ContentControl.ContentProperty, "X");
            closeButton.SetBinding(ButtonBase.CommandProperty, new Binding(nameof(CloseCommand)) { RelativeSource = RelativeSource.TemplatedParent });

            var header = new FrameworkElementFactory(typeof(ContentPresenter));
            header.SetValue(ContentPresenter.ContentSourceProperty, nameof(Header));

            var headerBar = new FrameworkElementFactory(typeof(DockPanel));
            headerBar.SetValue(DockPanel.DockProperty, Dock.Top);
            headerBar.AppendChild(closeButton);
            headerBar.AppendChild(header);

            var panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.AppendChild(headerBar);
            panel.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            return new ControlTemplate(typeof(Flyout)) { VisualTree = panel };
        }

        private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((Flyout)d).Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void OnPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var flyout = (Flyout)d;
            var position = (Position)e.NewValue;
            flyout.HorizontalAlignment = position == Position.Left ? HorizontalAlignment.Left : position == Position.Right ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
            flyout.VerticalAlignment = position == Position.Top ? VerticalAlignment.Top : position == Position.Bottom ? VerticalAlignment.Bottom : VerticalAlignment.Stretch;
        }
    }
}
