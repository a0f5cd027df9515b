/*
 * Wraps a parameterless callback as a bindable button command, with Text and Highlight properties
 * that raise change notifications through the base class's Set.
 */
using System;
using System.Windows.Input;

using ObriNo.Core.UI.Infrastructure;

namespace ObriNo.UI.CommonViews
{
    public class ActionButtonViewModel : NotifyObject
    {
        private readonly Action _executeCallback;
        private string _text;
        private bool _highlight;

        public ActionButtonViewModel(Action executeCallback)
        {
            _executeCallback = executeCallback;
            // The command is built once, from the same callback, and the Command property has no
            // setter, so a button always runs this callback.
            Command = new RelayCommand(_executeCallback);

        }
        public string Text
        {
            get => _text;
            set => Set(ref _text, value);

        }

        public bool Highlight
        {
            get => _highlight;
            set => Set(ref _highlight, value);

        }

        public ICommand Command { get; }
    }
}
