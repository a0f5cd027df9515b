/*
 * Keeps a bound IList in step with the rows selected in a multi-select list view. Each selection
 * change removes the unselected rows from the list and adds the newly selected ones. When the
 * bound list raises collection changes, a Reset from it unselects every row. Replacing the bound
 * list moves that Reset subscription from the old list to the new one.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.Core.UI.Controls
{
    /// <summary>
    /// The list view the views name for their lists. Several rows can be selected: the selection
    /// is handed to the list bound to BindableSelectedItems, and clearing that list unselects the
    /// rows.
    /// </summary>
    public class ExtendedListView : ListView
    {
        public static readonly DependencyProperty BindableSelectedItemsProperty =
            DependencyProperty.Register("BindableSelectedItems", typeof(IList), typeof(ExtendedListView),
                new PropertyMetadata(null, OnBindableSelectedItemsChanged));

        static ExtendedListView()
        {
            // Extended is the default mode for this type, so markup need not set SelectionMode to
            // allow picking several rows.
            SelectionModeProperty.OverrideMetadata(typeof(ExtendedListView), new FrameworkPropertyMetadata(SelectionMode.Extended));
        }

        public IList BindableSelectedItems
        {
            get => (IList)GetValue(BindableSelectedItemsProperty);
            set => SetValue(BindableSelectedItemsProperty, value);
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            // Removals run before additions; with no bound list both loops do nothing, and
            // selection still works unbound.
            foreach (var item in e.RemovedItems)
            {
                BindableSelectedItems?.Remove(item);
            }

            foreach (var item in e.AddedItems)
            {
                BindableSelectedItems?.Add(item);
            }
        }

        private static void OnBindableSelectedItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var listView = (ExtendedListView)d;
            // Unsubscribing keeps a replaced list from clearing this view's selection later.
            if (e.OldValue is INotifyCollectionChanged oldItems)
            {
                oldItems.CollectionChanged -= listView.OnBindableSelectedItemsCleared;
            }

            if (e.NewValue is INotifyCollectionChanged newItems)
            {
                newItems.CollectionChanged += listView.OnBindableSelectedItemsCleared;
            }
        }

        private void OnBindableSelectedItemsCleared(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                UnselectAll();
            }
        }
    }
}
