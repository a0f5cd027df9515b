namespace ObriNo.UI.CommonViews.Flyouts
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Threading;

	/// <summary>
	/// Interaction logic for AssignPhotocellPassingFlyoutView.xaml
	/// </summary>
	public partial class AssignPhotocellPassingFlyoutView : UserControl
	{
		public AssignPhotocellPassingFlyoutView()
		{
			this.InitializeComponent();

			this.IsVisibleChanged += this.OnVisibleChanged;
		}

		private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Acts only when the panel is being shown, not hidden, and only when it is bound to
			// its own view model.
			if (e.NewValue.Equals(true) && DataContext is AssignPhotocellPassingFlyoutViewModel)
			{
				// Set the focus on the competitor text box after the others have completed excluding it (workaround to solve focus issue)
				System.Threading.Tasks.Task.Delay(350).ContinueWith(t1 => Dispatcher.BeginInvoke(DispatcherPriority.Input, (System.Action)(() =>
				{
					// The delay continuation runs off the UI thread, so the control is focused via
					// the dispatcher.
					this.CompetitorNumber.Focus();
					Keyboard.Focus(this.CompetitorNumber);
				})));
			}
		}
	}
}
