/*
 * Moves keyboard focus between the kart number and transponder number boxes of a flyout in
 * response to its view model. Each new view model's PropertyChanged is subscribed and the old
 * one's unsubscribed, so notifications for FocusKartNumber or FocusTransponderNumber focus the
 * matching box. When the control becomes visible with such a view model, the kart number box gets
 * focus after a short delay.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ObriNo.UI.CommonViews.Flyouts;

/// <summary>
/// Interaction logic for ChangeTransponderFlyoutView
/// </summary>
public partial class ChangeTransponderFlyoutView : UserControl
{
    public ChangeTransponderFlyoutView()
    {
        InitializeComponent();

        IsVisibleChanged += OnVisibleChanged;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching keeps a replaced view model from still moving focus in this view.
        if (e.OldValue is ChangeTransponderFlyoutViewModel oldMod)
        {
            oldMod.PropertyChanged -= OnPropertyChanged;
        }

        if (e.NewValue is ChangeTransponderFlyoutViewModel newMod)
        {
            newMod.PropertyChanged += OnPropertyChanged;
        }
    }

    private void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ChangeTransponderFlyoutViewModel.FocusKartNumber):
                KartNumber.Focus();
                // Focus() sets logical focus; Keyboard.Focus also moves keyboard focus so typed
                // input lands in the box.
                Keyboard.Focus(KartNumber);
                break;
            case nameof(ChangeTransponderFlyoutViewModel.FocusTransponderNumber):
                TransponderNumber.Focus();
                Keyboard.Focus(TransponderNumber);
                break;
        }
    }

    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // NewValue arrives as a boxed bool, so Equals compares it without a cast.
        if (true.Equals(e.NewValue) && DataContext is ChangeTransponderFlyoutViewModel)
        {
            // The delay continuation runs off the UI thread, so the focus calls are marshalled
            // back through the Dispatcher at Input priority.
            Task.Delay(350).ContinueWith(t =>
                    Dispatcher.BeginInvoke(
                        DispatcherPriority.Input,
                        new System.Action(() =>
                        {
                            KartNumber.Focus();
                            Keyboard.Focus(KartNumber);
                        })));
        }
    }
}
