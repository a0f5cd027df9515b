// Stand-in for Caliburn.Micro.ViewModelBinder (WPF), which is not served here: sets the view
// model as the view's data context and binds the view's named elements - an element named as a
// view model method runs it, one named as a property binds to it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interactivity;
using System.Windows.Media;

namespace Caliburn.Micro
{
    public static class ViewModelBinder
    {
        /// <summary>
        /// Binds the elements named as properties of the view model; returns the elements left
        /// unbound.
        /// </summary>
        public static Func<IEnumerable<FrameworkElement>, Type, IEnumerable<FrameworkElement>> BindProperties = (namedElements, viewModelType) =>
        {
            var unmatched = new List<FrameworkElement>();
            foreach (var element in namedElements)
            {
                var property = ConventionManager.GetPropertyCaseInsensitive(viewModelType, element.Name);
                var convention = property == null ? null : ConventionManager.GetElementConvention(element.GetType());
                if (convention == null || !convention.ApplyBinding(viewModelType, property.Name, property, element, convention))
                {
                    unmatched.Add(element);
                }
            }

            return unmatched;
        };

        /// <summary>
        /// Attaches an action to each element named as a method of the view model, run on the
        /// element convention's event; a Can{Method} property enables the element. Returns the
        /// elements left unbound.
        /// </summary>
        public static Func<IEnumerable<FrameworkElement>, Type, IEnumerable<FrameworkElement>> BindActions = (namedElements, viewModelType) =>
        {
            var methods = viewModelType.GetMethods(BindingFlags.Public | BindingFlags.Instance);
            var unmatched = namedElements.ToList();
            foreach (var method in methods)
            {
                var element = unmatched.FirstOrDefault(e => string.Equals(e.Name, method.Name, StringComparison.OrdinalIgnoreCase));
                var convention = element == null ? null : ConventionManager.GetElementConvention(element.GetType());
                if (convention == null)
                {
                    continue;
                }

                unmatched.Remove(element);
                var trigger = convention.CreateTrigger();
                trigger.Actions.Add(Parser.InterpretMessageText(element, method.Name));
                Interaction.GetTriggers(element).Add(trigger);

                var guard = ConventionManager.GetPropertyCaseInsensitive(viewModelType, "Can" + method.Name);
                if (guard != null && guard.PropertyType == typeof(bool) && !ConventionManager.HasBinding(element, UIElement.IsEnabledProperty))
                {
                    BindingOperations.SetBinding(element, UIElement.IsEnabledProperty, new Binding(guard.Name) { Mode = BindingMode.OneWay });
                }
            }

            return unmatched;
        };

        public static void Bind(object viewModel, DependencyObject view, object context)
        {
            if (!(view is FrameworkElement element) || viewModel == null)
            {
                return;
            }

            element.DataContext = viewModel;

            var namedElements = GetNamedElements(element);
            namedElements = BindActions(namedElements, viewModel.GetType());
            BindProperties(namedElements, viewModel.GetType());

            if (viewModel is IViewAware viewAware)
            {
                viewAware.AttachView(view, context);
            }
        }

        private static IEnumerable<FrameworkElement> GetNamedElements(FrameworkElement root)
        {
            var found = new List<FrameworkElement>();
            var queue = new Queue<DependencyObject>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (current is FrameworkElement fe && fe != root && !string.IsNullOrEmpty(fe.Name))
                {
                    found.Add(fe);
                }

                // A nested user control binds its own named elements when its view model is bound.
                if (current != root && current is System.Windows.Controls.UserControl)
                {
                    continue;
                }

                foreach (var child in LogicalTreeHelper.GetChildren(current).OfType<DependencyObject>())
                {
                    queue.Enqueue(child);
                }
            }

            return found;
        }
    }
}
