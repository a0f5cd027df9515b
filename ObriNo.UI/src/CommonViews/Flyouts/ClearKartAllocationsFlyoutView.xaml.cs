namespace ObriNo.UI.CommonViews.Flyouts;

using System.Windows.Controls;

public partial class ClearKartAllocationsFlyoutView : UserControl {
	/// <summary>
	/// Initializes a new instance of the <see cref="ClearKartAllocationsFlyoutView"/> class.
	/// </summary>
	public ClearKartAllocationsFlyoutView() {
		// Renaming RemoveAllocations, Cancel or Competitors here breaks Caliburn.Micro's
		// name-based binding.
		this.InitializeComponent();
	}
}
