/*
 * Lets a bound boolean move keyboard focus onto the attached control. When HasFocus changes to
 * true, the change callback calls Focus on AssociatedObject, and a change to false does nothing.
 * The callback runs only on a change, so focusing again needs false and then true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace ObriNo.UI.Behaviours
{
    public class BindableFocusBehavior : Behavior<Control>
    {
        public static readonly DependencyProperty HasFocusProperty =
            DependencyProperty.Register("HasFocus",
                typeof(bool),
                typeof(BindableFocusBehavior),
                new PropertyMetadata(false, HasFocusUpdated));

        private static void HasFocusUpdated(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((BindableFocusBehavior)d).SetFocus();
        }

        public bool HasFocus
        {
            get => (bool)GetValue(HasFocusProperty);
            set => SetValue(HasFocusProperty, value);
        }

        private void SetFocus()
        {
            if (HasFocus)
                AssociatedObject.Focus();
        }
    }
}
