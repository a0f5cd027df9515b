/*
 * Common base for notification list entries. It holds title, message and importance, tracks
 * whether the entry is still unread and exposes the detail screen for it. Selecting an entry
 * clears IsNew. Every assignment to IsNew calls the stateChanged callback supplied by the owner,
 * so the owner can recount unread entries.
 */
using System;
using ObriNo.Core.UI.Infrastructure;
using ObriNo.UI.Infrastructure;

namespace ObriNo.UI.Modules.Notification.Models
{
    public abstract class NotificationViewModelBase : NotifyObject
    {
        private readonly Action<NotificationViewModelBase> _stateChanged;
        private string _title;
        private string _message;
        private bool _itemSelected;
        private bool _isImportant;
        private bool _isNew;

        protected NotificationViewModelBase(string title, string message, bool isImportant, Action<NotificationViewModelBase> stateChanged)
        {
            // Stored before any property is set because the IsNew assignment in the constructor
            // already calls it.
            _stateChanged = stateChanged;
            Title = title;
            Message = message;
            IsImportant = isImportant;
            // Every entry starts unread, and this assignment already notifies the owner through
            // the callback.
            IsNew = true;
        }

        public string Title
        {
            get { return _title; }
            set { Set(ref _title, value); }
        }

        public string Message
        {
            get { return _message; }
            set { Set(ref _message, value); }
        }

        public bool ItemSelected
        {
            get { return _itemSelected; }
            set
            {
                Set(ref _itemSelected, value);
                if (value)
                {
                    // Deselecting never sets IsNew back, so once an entry has been selected it
                    // stays read.
                    IsNew = false;
                }
            }
        }

        public bool IsImportant
        {
            get { return _isImportant; }
            set
            {
                Set(ref _isImportant, value);
            }
        }

        public bool IsNew
        {
            get { return _isNew; }
            private set
            {
                Set(ref _isNew, value);
                // Runs on each assignment, including the one in the constructor and repeated
                // clears on later selections.
                _stateChanged(this);
            }
        }

        public abstract ScreenEx DetailViewModel { get; }
    }
}
