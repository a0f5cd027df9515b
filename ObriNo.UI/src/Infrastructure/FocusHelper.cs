using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ObriNo.UI.Infrastructure
{
    public static class FocusHelper
    {
        /// <summary>
        /// Moves the keyboard focus to the element once the dispatcher is idle, when a freshly
        /// shown element can take it; a text box also gets its text selected.
        /// </summary>
        public static void Focus(UIElement element)
        {
            element.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                element.Focus();
                Keyboard.Focus(element);
                (element as TextBox)?.SelectAll();
            }));
        }
    }
}
