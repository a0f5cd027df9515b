/*
 * A generic selectable wrapper that pairs an item with its id, name and code, and notifies
 * bindings and a callback whenever Selected is assigned.
 */
using System;
using System.ComponentModel;

namespace ObriNo.UI.CommonViewModels
{
    public class CheckedSelectionItem<TItem, TId> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _selected;

        public TItem Item { get; set; }
        public TId Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        
        public Action<bool> SelectedChanged { get; set; }
        public bool Selected
        {
            get => _selected;
            set
            {
                _selected = value;
                
                OnPropertyChanged(nameof(Selected));
                // Unlike the non-generic item, the callback runs on every assignment, even when
                // the value is unchanged.
                SelectedChanged?.Invoke(value);
            }
        }

        protected virtual void OnPropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>
        /// The item's text form is its Name, or null if Name is unset.
        /// </summary>
        public override string ToString() => Name;
    }
}
