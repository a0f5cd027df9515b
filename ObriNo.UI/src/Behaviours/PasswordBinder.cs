/*
 * Lets a PasswordBox's text take part in two-way binding, because Password is not a dependency
 * property. BindPassword switches syncing on and off by hooking PasswordChanged, and BoundPassword
 * holds the bindable copy of the text. Typing flows through HandlePasswordChanged into
 * BoundPassword, and a bound value flows through OnBoundPasswordChanged into Password. The private
 * UpdatingPassword flag marks changes that came from the box, so they are not written straight
 * back into it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ObriNo.UI.Behaviours
{
    /// <summary>
    /// Helper class to use as an adding attached property for binding to passwords in MVVM
    /// http://www.wpftutorial.net/PasswordBox.html
    /// </summary>
    public static class PasswordBinder
    {
        // Password
        public static readonly DependencyProperty BoundPassword = DependencyProperty.RegisterAttached
        (
            "BoundPassword",
            typeof(string),
            typeof(PasswordBinder),
            new FrameworkPropertyMetadata(string.Empty, OnBoundPasswordChanged)
            {
                BindsTwoWayByDefault = true,
                DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            }
        );

        private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox PasswordBox = d as PasswordBox;
            // Nothing is copied into the box until BindPassword is true on this object.
            if(d == null || !GetBindPassword(d))
            {
                return;
            }

            // Detaching the handler before assigning Password stops that assignment from calling
            // back into HandlePasswordChanged. Reattaching it afterwards leaves a single
            // subscription.
            PasswordBox.PasswordChanged -= HandlePasswordChanged;

            string NewPassword = (string) e.NewValue;
            // Example: typing 'a' sets the flag, writes 'a' to BoundPassword, and arrives here
            // with the flag true, so Password is not reassigned mid-edit. A bound value 'x' set
            // from the source arrives with the flag false and is written into the box.
            if(!GetUpdatingPassword(PasswordBox))
            {
                PasswordBox.Password = NewPassword;
            }

            PasswordBox.PasswordChanged += HandlePasswordChanged;
        }
        // Bind Password
        public static readonly DependencyProperty BindPassword = DependencyProperty.RegisterAttached
        (
            "BindPassword",
            typeof(bool),
            typeof(PasswordBinder),
            new PropertyMetadata(false, OnBindPasswordChanged)
        );

        private static void OnBindPasswordChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox PasswordBox = dp as PasswordBox;

            if(PasswordBox == null)
            {
                return;
            }

            bool WasBound = (bool) (e.OldValue);
            bool NeedToBind = (bool) (e.NewValue);

            // Unhooking on an old true value and hooking on a new true value keeps at most one
            // handler per box.
            if(WasBound)
            {
                PasswordBox.PasswordChanged -= HandlePasswordChanged;
            }

            if(NeedToBind)
            {
                PasswordBox.PasswordChanged += HandlePasswordChanged;
            }
        }

        private static readonly DependencyProperty _updatingPassword =
            DependencyProperty.RegisterAttached
            (
                "UpdatingPassword",
                typeof(bool),
                typeof(PasswordBinder),
                new PropertyMetadata(false)
            );

        private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox PasswordBox = sender as PasswordBox;

            // The flag brackets the write so that the BoundPassword change callback can tell the
            // change came from the box itself.
            SetUpdatingPassword(PasswordBox, true);
            SetBoundPassword(PasswordBox, PasswordBox.Password);
            SetUpdatingPassword(PasswordBox, false);
        }

        public static void SetBindPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(BindPassword, value);
        }

        public static bool GetBindPassword(DependencyObject dp)
        {
            return (bool) dp.GetValue(BindPassword);
        }

        public static string GetBoundPassword(DependencyObject dp)
        {
            return (string) dp.GetValue(BoundPassword);
        }

        public static void SetBoundPassword(DependencyObject dp, string value)
        {
            dp.SetValue(BoundPassword, value);
        }

        private static bool GetUpdatingPassword(DependencyObject dp)
        {
            return (bool) dp.GetValue(_updatingPassword);
        }

        private static void SetUpdatingPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(_updatingPassword, value);
        }
    }
}
