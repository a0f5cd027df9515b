// Stand-in for Caliburn.Micro.View (WPF), which is not served here: the attached Model property
// puts the located and bound view of a view model into a content control.
using System.Windows;
using System.Windows.Controls;

namespace Caliburn.Micro
{
    public static class View
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.RegisterAttached("Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

        public static object GetModel(DependencyObject d)
        {
            return d.GetValue(ModelProperty);
        }

        public static void SetModel(DependencyObject d, object value)
        {
            d.SetValue(ModelProperty, value);
        }

        private static void OnModelChanged(DependencyObject targetLocation, DependencyPropertyChangedEventArgs args)
        {
            if (args.OldValue == args.NewValue || !(targetLocation is ContentControl host))
            {
                return;
            }

            if (args.NewValue == null)
            {
                host.Content = null;
                return;
            }

            var view = ViewLocator.LocateForModel(args.NewValue);
            ViewModelBinder.Bind(args.NewValue, view, null);
            host.Content = view;
        }
    }
}
