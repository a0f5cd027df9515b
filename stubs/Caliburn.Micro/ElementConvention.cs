// Stand-in for Caliburn.Micro.ElementConvention (WPF), which is not served here: how an element
// type is bound by name - the property a view model property binds to, the event that runs an
// action, and an optional custom binding step.
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Interactivity;

namespace Caliburn.Micro
{
    public class ElementConvention
    {
        public Type ElementType;

        public Func<DependencyObject, DependencyProperty> GetBindableProperty;

        public Func<System.Windows.Interactivity.TriggerBase> CreateTrigger;

        public string ParameterProperty;

        public Func<Type, string, PropertyInfo, FrameworkElement, ElementConvention, bool> ApplyBinding =
            (viewModelType, path, property, element, convention) =>
            {
                var bindableProperty = convention.GetBindableProperty(element);
                return ConventionManager.SetBindingWithoutBindingOverwrite(viewModelType, path, property, element, convention, bindableProperty);
            };
    }
}
