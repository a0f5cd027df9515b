/*
 * Moves keyboard focus to the CompetitorNumber box shortly after the flyout becomes visible, but
 * only when its DataContext is an AssignLapFlyoutViewModel.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ObriNo.UI.CommonViews.Flyouts
{
    public partial class AssignLapFlyoutView: UserControl
    {
        public AssignLapFlyoutView()
        {
            InitializeComponent();
            IsVisibleChanged += OnVisibleChanged;
        }

        private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // NewValue arrives boxed, so true.Equals matches only a true value and skips hiding.
            if (true.Equals(e.NewValue)
                && DataContext is AssignLapFlyoutViewModel)
            {
                // The continuation runs off the UI thread after 350 ms, so focusing is sent back
                // through the Dispatcher at Input priority.
                Task.Delay(350).ContinueWith(t =>
                {
                    return Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                    {
                        // Sets both logical focus and keyboard focus.
                        CompetitorNumber.Focus();
                        Keyboard.Focus(CompetitorNumber);
                    }));
                });
            }
        }
    }
}
