// Stand-in for Caliburn.Micro.ViewLocator (WPF), which is not served here: the view of a view
// model is the type named as the view model with "ViewModel" replaced by "View", in the view
// model's assembly, created and its XAML loaded; with no such view the model is shown as its text.
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Caliburn.Micro
{
    public static class ViewLocator
    {
        public static UIElement LocateForModel(object model, object context = null)
        {
            if (model == null)
            {
                return null;
            }

            if (model is IViewAware viewAware && viewAware.GetView(context) is UIElement cached && !(cached is Window))
            {
                return cached;
            }

            var viewType = LocateTypeForModelType(model.GetType());
            if (viewType == null)
            {
                return new TextBlock { Text = model.ToString() };
            }

            var view = (UIElement)Activator.CreateInstance(viewType);
            InitializeComponent(view);
            return view;
        }

        /// <summary>
        /// Loads the view's XAML when its code-behind does not: a view's generated
        /// InitializeComponent does nothing once the XAML is loaded, so calling it again is safe.
        /// </summary>
        public static void InitializeComponent(object element)
        {
            var method = element?.GetType().GetMethod("InitializeComponent", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            method?.Invoke(element, null);
        }

        public static Type LocateTypeForModelType(Type modelType)
        {
            for (var type = modelType; type != null && type != typeof(object); type = type.BaseType)
            {
                var name = type.FullName;
                if (name == null)
                {
                    continue;
                }

                var tick = name.IndexOf('`');
                if (tick >= 0)
                {
                    name = name.Substring(0, tick);
                }

                var viewName = name.EndsWith("ViewModel") ? name.Substring(0, name.Length - "Model".Length) : name + "View";
                var viewType = type.Assembly.GetType(viewName) ??
                               type.Assembly.GetTypes().FirstOrDefault(t => string.Equals(t.FullName, viewName, StringComparison.OrdinalIgnoreCase));
                if (viewType != null && typeof(UIElement).IsAssignableFrom(viewType))
                {
                    return viewType;
                }
            }

            return null;
        }
    }
}
