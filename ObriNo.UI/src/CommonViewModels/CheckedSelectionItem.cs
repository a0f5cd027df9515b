/*
 * A selectable item that notifies bindings of every Selected assignment, while its SelectedChanged
 * callback fires only when the value actually changes.
 */
using System;
using System.ComponentModel;

namespace ObriNo.UI.CommonViewModels
{
    public class CheckedSelectionItem : SelectionItem, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _selected;

        public Action<bool> SelectedChanged { get; set; }
        public bool Selected
        {
            get => _selected;
            set
            {
                bool oldValue = _selected;
                _selected = value; 
                
                OnPropertyChanged(nameof(Selected));
                // PropertyChanged fires on every assignment, but the callback only on a real
                // change: setting true twice invokes it once.
                if (oldValue != value)
                    SelectedChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Clears the flag and notifies bindings without invoking SelectedChanged, even when the
        /// item was selected.
        /// </summary>
        public void Deselect()
        {
            _selected = false;
            
            OnPropertyChanged(nameof(Selected));
        }

        protected virtual void OnPropertyChanged(
            [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
