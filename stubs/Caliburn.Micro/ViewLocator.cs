// Stand-in for Caliburn.Micro.ViewLocator (WPF), which is not served here: the view of a view
// model is the type named as the view model with "ViewModel" replaced by "View", in the view
// model's assembly; a plain text block stands in when there is none.
using System;
using System.Linq;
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
                return new TextBlock { Text = $"Cannot find view for {model.GetType()}." };
            }

            return (UIElement)Activator.CreateInstance(viewType);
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
