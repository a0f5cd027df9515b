using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace ObriNo.UI.Infrastructure
{
    /// <summary>
    /// A collection view whose SelectedItems follow the selection of every selector it is the
    /// items source of, and whose changes to SelectedItems are shown by those selectors.
    /// </summary>
    public class MultiSelectCollectionView<T> : ListCollectionView, IMultiSelectCollectionView
    {
        private readonly List<Selector> _controls = new List<Selector>();
        /// <summary>
        /// Set while this view writes to a selector or reads from one. The change events this
        /// causes are then ignored instead of echoed back.
        /// </summary>
        private bool _isUpdating;

        public MultiSelectCollectionView(IList list)
            : base(list)
        {
            SelectedItems = new ObservableCollection<T>();
            SelectedItems.CollectionChanged += OnSelectedItemsChanged;
        }

        public ObservableCollection<T> SelectedItems { get; }

        /// <summary>
        /// The selector shows the current SelectedItems before it is subscribed to, so that first
        /// sync is not read back.
        /// </summary>
        public void AddControl(Selector selector)
        {
            _controls.Add(selector);
            SetSelection(selector);
            selector.SelectionChanged += OnSelectionChanged;
        }

        public void RemoveControl(Selector selector)
        {
            // An unknown selector is ignored, and its selection is left as it is.
            if (_controls.Remove(selector))
            {
                selector.SelectionChanged -= OnSelectionChanged;
            }
        }

        private void OnSelectedItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (_isUpdating)
            {
                return;
            }

            foreach (var control in _controls)
            {
                SetSelection(control);
            }
        }

        private void SetSelection(Selector selector)
        {
            _isUpdating = true;
            try
            {
                switch (selector)
                {
                    // A single-mode list box cannot hold several items, so it falls through to the
                    // default branch.
                    case ListBox listBox when listBox.SelectionMode != SelectionMode.Single:
                        listBox.SelectedItems.Clear();
                        foreach (var item in SelectedItems)
                        {
                            listBox.SelectedItems.Add(item);
                        }
                        break;
                    case MultiSelector multiSelector:
                        multiSelector.SelectedItems.Clear();
                        foreach (var item in SelectedItems)
                        {
                            multiSelector.SelectedItems.Add(item);
                        }
                        break;
                    default:
                        // A single-selection selector shows the first selected item, or nothing
                        // when SelectedItems is empty.
                        selector.SelectedItem = SelectedItems.FirstOrDefault();
                        break;
                }
            }
            finally
            {
                // The flag is cleared even if a selector throws; otherwise all later syncing would
                // stop.
                _isUpdating = false;
            }
        }

        private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdating)
            {
                return;
            }

            _isUpdating = true;
            try
            {
                // Removals run first, so an item that is both removed and added ends up selected.
                // Items that are not a T are ignored, and an item already present is not added
                // twice.
                foreach (var item in e.RemovedItems.OfType<T>())
                {
                    SelectedItems.Remove(item);
                }

                foreach (var item in e.AddedItems.OfType<T>().Where(i => !SelectedItems.Contains(i)))
                {
                    SelectedItems.Add(item);
                }
            }
            finally
            {
                _isUpdating = false;
            }

            // The changes above ran under the flag, so OnSelectedItemsChanged did not forward
            // them. The other selectors are updated here, after the flag is cleared, because
            // SetSelection sets the flag itself. The sender already shows the change.
            foreach (var control in _controls.Where(c => c != sender))
            {
                SetSelection(control);
            }
        }
    }
}
