namespace ObriNo.UI.CommonViews.Flyouts
{
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Input;
	using System.Windows.Threading;

	/// <summary>
	/// Interaction logic for AssignTransponderFlyoutView.xaml
	/// </summary>
	public partial class AssignTransponderFlyoutView : UserControl
	{
		public AssignTransponderFlyoutView()
		{
			this.InitializeComponent();

			this.IsVisibleChanged += this.OnVisibleChanged;
		}

		private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// Runs only on showing, not hiding, and only while bound to its own view model.
			if (e.NewValue.Equals(true) && DataContext is AssignTransponderFlyoutViewModel)
			{
				// Set the focus on the competitor text box after the others have completed excluding it (workaround to solve focus issue)
				System.Threading.Tasks.Task.Delay(350).ContinueWith(t1 => Dispatcher.BeginInvoke(DispatcherPriority.Input, (System.Action)(() =>
				{
					// The continuation runs off the UI thread, so focus is set via the dispatcher.
					this.CompetitorNumber.Focus();
					Keyboard.Focus(this.CompetitorNumber);
				})));
			}
		}
	}
}
