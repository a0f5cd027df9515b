namespace ObriNo.UI.CommonViews.Flyouts;

using System.Windows.Controls;

/// <summary>
/// Interaction logic for EditAutoPrintOptionsFlyoutView.xaml.
/// </summary>
public partial class EditAutoPrintOptionsFlyoutView : UserControl {
	/// <summary>
	/// Initializes a new instance of the <see cref="EditAutoPrintOptionsFlyoutView"/> class.
	/// </summary>
	public EditAutoPrintOptionsFlyoutView() {
		// AutoPrintEnabled, AutoPrintInterval and Apply bind by x:Name; renaming any silently
		// breaks binding.
		this.InitializeComponent();
	}
}
