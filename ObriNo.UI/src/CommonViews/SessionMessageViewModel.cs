/*
 * Holds one session message with its type and text, and hands itself to an owner-supplied action
 * when dismissed.
 */
using System;
using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.CommonViews
{
    public class SessionMessageViewModel : NotifyObject
    {
        private string _message;
        private SessionMessageTypes _messageType;

        public SessionMessageTypes MessageType
        {
            get => _messageType;
            set => Set(ref _messageType, value);
        }

        public string Message
        {
            get => _message;
            set => Set(ref _message, value);
        }

        public Action<SessionMessageViewModel> DismissAction { get; set; }

        public void Dismiss()
        {
            // With no action set, Dismiss does nothing.
            DismissAction?.Invoke(this);
        }
    }
}
