// Stand-in for Caliburn.Micro.XamlPlatformProvider (WPF), which is not served here: runs work on
// the WPF dispatcher and closes a view model through its parent conductor or its window.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Caliburn.Micro
{
    public class XamlPlatformProvider : IPlatformProvider
    {
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

        /// <summary>
        /// This is always false here; Caliburn.Micro reports whether a designer hosts the code.
        /// </summary>
        public bool InDesignMode => false;

        public bool PropertyChangeNotificationsOnUIThread => true;

        public void BeginOnUIThread(System.Action action)
        {
            _dispatcher.BeginInvoke(action);
        }

        public Task OnUIThreadAsync(Func<Task> action)
        {
            return _dispatcher.CheckAccess() ? action() : _dispatcher.InvokeAsync(action).Task.Unwrap();
        }

        public void OnUIThread(System.Action action)
        {
            if (_dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                _dispatcher.Invoke(action);
            }
        }

        public object GetFirstNonGeneratedView(object view)
        {
            // This returns the view as given; Caliburn.Micro returns the content of a window it
            // generated, so here a generated window itself counts as the view.
            return view;
        }

        public void ExecuteOnFirstLoad(object view, Action<object> handler)
        {
            if (view is FrameworkElement element && !element.IsLoaded)
            {
                RoutedEventHandler loaded = null;
                loaded = (s, e) =>
                {
                    element.Loaded -= loaded;
                    handler(view);
                };
                element.Loaded += loaded;
            }
            else
            {
                handler(view);
            }
        }

        public void ExecuteOnLayoutUpdated(object view, Action<object> handler)
        {
            if (view is FrameworkElement element)
            {
                EventHandler updated = null;
                updated = (s, e) =>
                {
                    element.LayoutUpdated -= updated;
                    handler(view);
                };
                element.LayoutUpdated += updated;
            }
        }

        public Func<CancellationToken, Task> GetViewCloseAction(object viewModel, ICollection<object> views, bool? dialogResult)
        {
            // A screen held by a conductor (a tab, a module) is closed by that conductor; only a
            // screen with no parent conductor closes the window showing it.
            if (viewModel is IChild child && child.Parent is IConductor conductor)
            {
                return cancellationToken => conductor.CloseItemAsync(viewModel, cancellationToken);
            }

            return cancellationToken =>
            {
                foreach (var view in views)
                {
                    var window = view as Window ?? Window.GetWindow(view as DependencyObject);
                    if (window != null)
                    {
                        if (dialogResult != null && window.IsLoaded && System.Windows.Interop.ComponentDispatcher.IsThreadModal)
                        {
                            window.DialogResult = dialogResult;
                        }
                        else
                        {
                            window.Close();
                        }
                        break;
                    }
                }

                return Task.CompletedTask;
            };
        }
    }
}
