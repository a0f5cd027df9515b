/*
 * Adapts plain delegates to WPF's ICommand so that view models can bind controls to methods.
 * Execute runs the stored action, and CanExecute asks the stored predicate. The owner must call
 * RaiseCanExecuteChanged whenever the predicate's inputs change, because nothing here re-evaluates
 * it. The generic form casts the command parameter to T before passing it on.
 */
using System;
using System.Windows.Input;

namespace Privenex.Updater.UI.Infrastructure {
    public class RelayCommand : ICommand {
        private readonly Func<bool> _canExecuteAction;
        private readonly Action _executeAction;

        public RelayCommand(Action action, Func<bool> canExecute) {
            _executeAction = action;
            _canExecuteAction = canExecute;
        }

        /// <summary>
        /// A command built without a predicate always reports that it can execute.
        /// </summary>
        public RelayCommand(Action action)
            : this(action, () => true) {
        }

        public bool CanExecute(object parameter) {
            return _canExecuteAction.Invoke();
        }

        public void Execute(object parameter) {
            _executeAction.Invoke();
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// The owning view model calls this, and bound controls respond by calling CanExecute again
        /// and updating their enabled state.
        /// </summary>
        public void RaiseCanExecuteChanged() {
            if (CanExecuteChanged != null) {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }
    }

    public class RelayCommand<T> : ICommand {
        private readonly Func<T,bool> _canExecuteAction;
        private readonly Action<T> _executeAction;

        public RelayCommand(Action<T> action, Func<T, bool> canExecute) {
            _executeAction = action;
            _canExecuteAction = canExecute;
        }

        public RelayCommand(Action<T> action)
            : this(action, _ => true) {
        }

        /// <summary>
        /// A parameter that is not a T throws InvalidCastException, while null passes through when
        /// T accepts null.
        /// </summary>
        public bool CanExecute(object parameter) {
            return _canExecuteAction.Invoke((T)parameter);
        }

        public void Execute(object parameter) {
            _executeAction.Invoke((T)parameter);
        }

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged() {
            if (CanExecuteChanged != null) {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }
    }
}
