/*
 * Code-behind for a WPF user control that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events
{
	public partial class SessionResultPrintOptionsView : UserControl
	{
		public SessionResultPrintOptionsView()
		{
			InitializeComponent();
		}
	}
}
