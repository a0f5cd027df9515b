/*
 * WPF user control code-behind whose constructor just builds the XAML-declared content.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events
{
	public partial class TrpohyReportOptionsView : UserControl
	{
		public TrpohyReportOptionsView()
		{
			InitializeComponent();
		}
	}
}
