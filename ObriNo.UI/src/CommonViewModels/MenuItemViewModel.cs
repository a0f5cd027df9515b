/*
 * Menu entry for binding hierarchical menus, holding display text, an optional icon name, child
 * entries and a command. The action-based constructor wraps its callback: each execution toggles
 * Selected, copies it into IsChecked and then calls the action with this item. The command-based
 * constructor uses the given command as it is. The generic subclass adds an Item payload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.CommonViewModels
{
    
    public class MenuItemViewModel : NotifyObject
    {
        public MenuItemViewModel(
            string text,
            Action<MenuItemViewModel> action,
            IEnumerable<MenuItemViewModel> children = null,
            string iconName = null)
        {
            // The command parameter o is ignored. For example, an unselected item becomes Selected
            // and IsChecked true before the action runs, and a second execution turns both back to
            // false.
            _action = o =>
            {
                Selected = !Selected;
                IsChecked = Selected;

                action.Invoke(this);
            };

            Command = new RelayCommand<MenuItemViewModel>(_action);
            Text = text;
            // Children are copied into a new collection, with null treated as empty, so later
            // changes to the passed sequence are not reflected.
            Children = new ObservableCollection<MenuItemViewModel>(children ?? new List<MenuItemViewModel>());
            IconName = iconName;
        }

        public MenuItemViewModel(string text, ICommand command = null, IEnumerable<MenuItemViewModel> children = null)
        {
            Text = text;
            Command = command;
            Children = new ObservableCollection<MenuItemViewModel>(children ?? new List<MenuItemViewModel>());
        }


        public string Text { get; }
        public ObservableCollection<MenuItemViewModel> Children { get; }
        public ICommand Command { get; }

        private readonly Action<MenuItemViewModel> _action;
        private bool _selected;
        public bool Selected { get => _selected; set => Set(ref _selected, value); }

        private bool _isChecked;
        private bool _canCheck;

        public bool CanCheck { get => _canCheck; set => Set(ref _canCheck, value); }

        public bool IsChecked { get => _isChecked; set => Set(ref _isChecked, value); }

        public string IconName { get; }

        /// <summary>
        /// Forwards to Command, whichever constructor supplied it.
        /// </summary>
        public void Invoke(object obj)
        {
            Command.Execute(obj);
        }
    }

    public class MenuItemViewModel<T> : MenuItemViewModel
    {
        public MenuItemViewModel(T item, string text, Action<MenuItemViewModel> action, IEnumerable<MenuItemViewModel> children = null)
            : base(text, action, children)
        {
            Item = item;
        }

        public MenuItemViewModel(T item, string text, ICommand command = null, IEnumerable<MenuItemViewModel> children = null)
            : base(text, command, children)
        {
            Item = item;
        }

        public T Item { get; }
    }
}
