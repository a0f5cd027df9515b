/*
 * User control exposing a bindable integer notification count, stored in a registered WPF
 * dependency property that the CLR wrapper reads and writes.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Notification
{
    public partial class NotificationsIconView : UserControl
    {
        /// <summary>
        /// Registered without metadata, so the count defaults to 0 and no change callback runs.
        /// </summary>
        public static readonly DependencyProperty NumberOfNotificationsProperty =
            DependencyProperty.Register("NumberOfNotifications", typeof(int), typeof(NotificationsIconView));

        public NotificationsIconView()
        {
            InitializeComponent();
        }

        public int NumberOfNotifications
        {
            get => (int)GetValue(NumberOfNotificationsProperty);
            set => SetValue(NumberOfNotificationsProperty, value);
        }
    }
}
