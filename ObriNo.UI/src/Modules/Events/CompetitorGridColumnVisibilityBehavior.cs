/*
 * Shows or hides the DataGrid column whose header equals "Cls" according to the ShowClassCode
 * dependency property. The property-change callback and OnAttached both go through
 * SetColumnVisibility. A handler on the grid's Columns collection reapplies the current value
 * whenever columns change, so a column added after attachment still gets it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Interactivity;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Controls the visibility of Competitor Grid columns to be shown or hidden in the UI.
    /// </summary>
    public class CompetitorGridColumnVisibilityBehavior
        : Behavior<DataGrid>
    {
        /// <summary>
        /// The default of false means the column is hidden as soon as the behavior attaches, unless
        /// ShowClassCode is set.
        /// </summary>
        public static readonly DependencyProperty ShowClassCodeProperty =
            DependencyProperty.RegisterAttached("ShowClassCode", typeof(bool),
            typeof(CompetitorGridColumnVisibilityBehavior),
            new UIPropertyMetadata(false, OnShowClassCodeChanged));

        private static void OnShowClassCodeChanged(DependencyObject depObj,
                                                DependencyPropertyChangedEventArgs e)
        {
            // The callback can run for any DependencyObject; only instances of this behavior act
            // on it.
            if (!(depObj is CompetitorGridColumnVisibilityBehavior target))
            {
                return;
            }

            // Using true.Equals treats a null or non-bool new value as false.
            target.SetColumnVisibility("Cls", true.Equals(e.NewValue));
        }

        private void SetColumnVisibility(object columnHeader, bool show)
        {
            // The property can change before attachment; OnAttached then applies the stored value.
            if (AssociatedObject == null)
            {
                return;
            }

            // The match uses Equals on Header, so only a header equal to the string "Cls" is
            // found; if none is found, nothing changes.
            var colType = AssociatedObject.Columns.FirstOrDefault(c => columnHeader.Equals(c.Header));

            if (colType != null)
            {
                // Hidden keeps the column's layout space, unlike Collapsed.
                colType.Visibility = show ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public bool ShowClassCode
        {
            get => (bool)GetValue(ShowClassCodeProperty);
            set => SetValue(ShowClassCodeProperty, value);
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            AssociatedObject.Columns.CollectionChanged += (sender, args) =>
                {
                    SetColumnVisibility("Cls", ShowClassCode);
                };

            SetColumnVisibility("Cls", ShowClassCode);
        }
    }
}
