/*
 * Constructing this WPF user control calls InitializeComponent, which loads the layout defined in
 * its XAML.
 */
namespace ObriNo.UI.CommonViews.Flyouts;

using System.Windows.Controls;

public partial class ClearGridFlyoutView : UserControl {
	public ClearGridFlyoutView() {
		this.InitializeComponent();
	}
}
