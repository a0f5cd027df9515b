/*
 * Code-behind for a WPF user control; construction only loads its XAML markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events
{
	public partial class UploadResultFlyoutView : UserControl
	{
		public UploadResultFlyoutView()
		{
			InitializeComponent();
		}
	}
}
