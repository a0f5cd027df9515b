/*
 * Attached IsEnabled property that registers a Selector with its ItemsSource when that source is
 * an IMultiSelectCollectionView, and unregisters it when disabled. The static constructor also
 * overrides ItemsSource metadata for Selector, so replacing the source of an enabled selector
 * moves the registration from the old view to the new one. Either order of setup works: enabling
 * after the source is set registers immediately, and setting the source after enabling registers
 * through ItemsSourceChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Behaviours
{
    /// <summary>
    /// http://www.codeproject.com/Articles/140593/MultiSelector-using-the-MVVM-pattern-and-Binding
    /// </summary>
    public static class MultiSelect
    {
        public static readonly DependencyProperty IsEnabledProperty;

        static MultiSelect() {
            IsEnabledProperty = DependencyProperty.RegisterAttached(
                "IsEnabled",
                typeof(bool), 
                typeof(MultiSelect),
                new UIPropertyMetadata(IsEnabledChanged));
            // This override happens once, when the static constructor runs, which is before any
            // static member of this class is first used.
            ItemsControl.ItemsSourceProperty.OverrideMetadata(
                typeof(Selector),
                new FrameworkPropertyMetadata(ItemsSourceChanged));
        }

        public static bool GetIsEnabled(Selector target)
        {
            return (bool)target.GetValue(IsEnabledProperty);
        }

        public static void SetIsEnabled(Selector target, bool value)
        {
            target.SetValue(IsEnabledProperty, value);
        }

        private static void IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var selector = sender as Selector;
            var collectionView = selector?.ItemsSource as IMultiSelectCollectionView;
            // A selector whose source is not a multi-select view is skipped here.
            // ItemsSourceChanged registers it later if such a source is assigned.
            if (selector == null || collectionView == null) return;

            if ((bool)e.NewValue)
            {
                collectionView.AddControl(selector);
            }
            else
            {
                collectionView.RemoveControl(selector);
            }
        }

        private static void ItemsSourceChanged(object sender, DependencyPropertyChangedEventArgs e) {
            var selector = sender as Selector;
            if (GetIsEnabled(selector))
            {
                var oldValue = e.OldValue as IMultiSelectCollectionView;
                var newValue = e.NewValue as IMultiSelectCollectionView;
                if (oldValue != null) {
                    oldValue.RemoveControl(selector);
                }
                if (newValue != null) {
                    newValue.AddControl(selector);
                }
            }
        }
    }
}
