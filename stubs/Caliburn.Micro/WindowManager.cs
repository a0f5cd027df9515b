// Stand-in for Caliburn.Micro.IWindowManager / WindowManager (WPF), which are not served here:
// shows a view model in a window, its view found by name.
using System.Collections.Generic;
using System.Windows;

namespace Caliburn.Micro
{
    public interface IWindowManager
    {
        void ShowWindow(object rootModel, object context = null, IDictionary<string, object> settings = null);
    }

    public class WindowManager : IWindowManager
    {
        public void ShowWindow(object rootModel, object context = null, IDictionary<string, object> settings = null)
        {
            var view = ViewLocator.LocateForModel(rootModel, context);
            // Caliburn.Micro also sets a generated window's owner and startup location; this stub
            // leaves both unset.
            var window = view as Window ?? new Window { Content = view, SizeToContent = SizeToContent.WidthAndHeight };

            ViewModelBinder.Bind(rootModel, window, context);

            if (rootModel is IHaveDisplayName haveDisplayName && !(view is Window))
            {
                // This sets the title once, unlike Caliburn.Micro, which binds Title to
                // DisplayName so that later changes show.
                window.Title = haveDisplayName.DisplayName;
            }

            if (settings != null)
            {
                foreach (var pair in settings)
                {
                    window.GetType().GetProperty(pair.Key)?.SetValue(window, pair.Value);
                }
            }

            if (rootModel is IActivate activate)
            {
                activate.ActivateAsync();
            }

            if (rootModel is IGuardClose guard)
            {
                // The window closes only once the view model agrees; the first attempt is held
                // while it is asked.
                var canCloseChecked = false;
                window.Closing += async (s, e) =>
                {
                    if (canCloseChecked)
                    {
                        return;
                    }

                    e.Cancel = true;
                    if (await guard.CanCloseAsync())
                    {
                        canCloseChecked = true;
                        window.Close();
                    }
                };
            }

            if (rootModel is IDeactivate deactivate)
            {
                window.Closed += (s, e) => deactivate.DeactivateAsync(true);
            }

            if (Application.Current != null && Application.Current.MainWindow == null)
            {
                Application.Current.MainWindow = window;
            }

            window.Show();
        }
    }
}
