// Stand-in for Caliburn.Micro.ConventionManager (WPF), which is not served here: the element
// conventions by element type and the helpers that bind an element to a view model property.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interactivity;

namespace Caliburn.Micro
{
    public static class ConventionManager
    {
        private static readonly Dictionary<Type, ElementConvention> ElementConventions = new Dictionary<Type, ElementConvention>();

        public static IValueConverter BooleanToVisibilityConverter = new BooleanToVisibilityConverter();

        /// <summary>
        /// Adds a converter to a new binding; by default a bool bound to Visibility gets the
        /// boolean-to-visibility converter.
        /// </summary>
        public static Action<Binding, DependencyProperty, PropertyInfo> ApplyValueConverter = (binding, bindableProperty, property) =>
        {
            if (bindableProperty == UIElement.VisibilityProperty && typeof(bool).IsAssignableFrom(property.PropertyType))
            {
                binding.Converter = BooleanToVisibilityConverter;
            }
        };

        static ConventionManager()
        {
            // The library registers more element types, such as sliders, expanders, menus and tree
            // views; in this stub an element of an unlisted type falls back to the convention of
            // its nearest listed base type, at worst FrameworkElement.
            AddElementConvention<FrameworkElement>(UIElement.VisibilityProperty, "DataContext", "Loaded");
            AddElementConvention<UserControl>(UserControl.VisibilityProperty, "DataContext", "Loaded");
            AddElementConvention<PasswordBox>(null, "Password", "PasswordChanged");
            AddElementConvention<ButtonBase>(ContentControl.ContentProperty, "DataContext", "Click");
            AddElementConvention<DatePicker>(DatePicker.SelectedDateProperty, "SelectedDate", "SelectedDateChanged");
            AddElementConvention<ToggleButton>(ToggleButton.IsCheckedProperty, "IsChecked", "Click");
            AddElementConvention<TextBox>(TextBox.TextProperty, "Text", "TextChanged");
            AddElementConvention<TextBlock>(TextBlock.TextProperty, "Text", "DataContextChanged");
            AddElementConvention<Image>(Image.SourceProperty, "Source", "Loaded");
            AddElementConvention<ContentControl>(View.ModelProperty, "DataContext", "Loaded");
            AddElementConvention<ItemsControl>(ItemsControl.ItemsSourceProperty, "DataContext", "Loaded")
                .ApplyBinding = (viewModelType, path, property, element, convention) =>
                {
                    if (!SetBindingWithoutBindingOverwrite(viewModelType, path, property, element, convention, ItemsControl.ItemsSourceProperty))
                    {
                        return false;
                    }

                    ApplyItemTemplate((ItemsControl)element, property);
                    return true;
                };
            AddElementConvention<Selector>(ItemsControl.ItemsSourceProperty, "SelectedItem", "SelectionChanged")
                .ApplyBinding = (viewModelType, path, property, element, convention) =>
                {
                    if (!SetBindingWithoutBindingOverwrite(viewModelType, path, property, element, convention, ItemsControl.ItemsSourceProperty))
                    {
                        return false;
                    }

                    ApplyItemTemplate((ItemsControl)element, property);
                    ConfigureSelectedItem(viewModelType, path, element, convention);
                    return true;
                };

            // Each tab shows its item's view; the header is the item template the view gives.
            AddElementConvention<TabControl>(ItemsControl.ItemsSourceProperty, "SelectedItem", "SelectionChanged")
                .ApplyBinding = (viewModelType, path, property, element, convention) =>
                {
                    if (!SetBindingWithoutBindingOverwrite(viewModelType, path, property, element, convention, ItemsControl.ItemsSourceProperty))
                    {
                        return false;
                    }

                    var tabControl = (TabControl)element;
                    if (tabControl.ContentTemplate == null && tabControl.ContentTemplateSelector == null)
                    {
                        tabControl.ContentTemplate = DefaultItemTemplate;
                    }

                    ConfigureSelectedItem(viewModelType, path, element, convention);
                    return true;
                };
        }

        /// <summary>
        /// Binds a selector's selected item to Selected{Item} or Active{Item} of the view model,
        /// when it has one.
        /// </summary>
        public static void ConfigureSelectedItem(Type viewModelType, string path, FrameworkElement element, ElementConvention convention)
        {
            // The library tries Active, then Selected, then Current before the singular name; this
            // stub tries Selected before Active and never tries Current.
            var selectedPath = GetPropertyCaseInsensitive(viewModelType, "Selected" + Singular(path)) ?? GetPropertyCaseInsensitive(viewModelType, "Active" + Singular(path));
            if (selectedPath != null)
            {
                SetBindingWithoutBindingOverwrite(viewModelType, selectedPath.Name, selectedPath, element, convention, Selector.SelectedItemProperty);
            }
        }

        public static ElementConvention AddElementConvention<T>(DependencyProperty bindableProperty, string parameterProperty, string eventName)
        {
            var convention = new ElementConvention
            {
                ElementType = typeof(T),
                GetBindableProperty = element => bindableProperty,
                ParameterProperty = parameterProperty,
                CreateTrigger = () => new System.Windows.Interactivity.EventTrigger { EventName = eventName }
            };

            ElementConventions[typeof(T)] = convention;
            return convention;
        }

        public static ElementConvention GetElementConvention(Type elementType)
        {
            for (var type = elementType; type != null; type = type.BaseType)
            {
                if (ElementConventions.TryGetValue(type, out var convention))
                {
                    return convention;
                }
            }

            return null;
        }

        public static PropertyInfo GetPropertyCaseInsensitive(Type type, string propertyName)
        {
            if (type == null || string.IsNullOrEmpty(propertyName))
            {
                return null;
            }

            return type.GetProperty(propertyName) ??
                   type.GetProperty(propertyName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance);
        }

        public static bool HasBinding(FrameworkElement element, DependencyProperty property)
        {
            return BindingOperations.GetBindingBase(element, property) != null;
        }

        /// <summary>
        /// Binds only when the element has no binding on the property yet.
        /// </summary>
        public static bool SetBindingWithoutBindingOverwrite(Type viewModelType, string path, PropertyInfo property, FrameworkElement element, ElementConvention convention, DependencyProperty bindableProperty)
        {
            if (bindableProperty == null || HasBinding(element, bindableProperty))
            {
                return false;
            }

            SetBinding(viewModelType, path, property, element, convention, bindableProperty);
            return true;
        }

        public static void SetBinding(Type viewModelType, string path, PropertyInfo property, FrameworkElement element, ElementConvention convention, DependencyProperty bindableProperty)
        {
            var binding = new Binding(path);
            var canWrite = property == null || property.CanWrite && property.GetSetMethod() != null;
            // The library binds a public writable property TwoWay; this stub uses the target
            // property's default mode, so a target that defaults to one-way stays one-way.
            binding.Mode = canWrite ? BindingMode.Default : BindingMode.OneWay;

            if (property != null)
            {
                ApplyValueConverter(binding, bindableProperty, property);
            }

            // As the library binds: a text box sends each change to the view model, not only when
            // it loses focus, so guards that read the property follow the typing.
            binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;

            // The library also applies a string format and data-error validation to the binding at
            // this point; this stub does neither.
            BindingOperations.SetBinding(element, bindableProperty, binding);
        }

        /// <summary>
        /// Items with no template of their own are shown through their located views, unless a
        /// generic collection's items are plain values such as text or numbers.
        /// </summary>
        public static DataTemplate DefaultItemTemplate = CreateDefaultItemTemplate();

        public static void ApplyItemTemplate(ItemsControl itemsControl, PropertyInfo property)
        {
            if (!string.IsNullOrEmpty(itemsControl.DisplayMemberPath) || itemsControl.ItemTemplate != null ||
                itemsControl.ItemTemplateSelector != null || HasBinding(itemsControl, ItemsControl.ItemTemplateProperty))
            {
                return;
            }

            var itemType = property?.PropertyType.IsGenericType == true ? property.PropertyType.GetGenericArguments()[0] : null;
            if (itemType != null && (itemType.IsValueType || itemType == typeof(string)))
            {
                return;
            }

            itemsControl.ItemTemplate = DefaultItemTemplate;
        }

        private static DataTemplate CreateDefaultItemTemplate()
        {
            // The library's default template also stretches the content both horizontally and
            // vertically; this stub leaves the alignment at its defaults.
            var content = new FrameworkElementFactory(typeof(ContentControl));
            content.SetBinding(View.ModelProperty, new Binding());
            content.SetValue(Control.IsTabStopProperty, false);
            return new DataTemplate { VisualTree = content };
        }

        private static string Singular(string name)
        {
            if (name.EndsWith("ies"))
            {
                return name.Substring(0, name.Length - 3) + "y";
            }

            return name.EndsWith("s") ? name.Substring(0, name.Length - 1) : name;
        }
    }
}
