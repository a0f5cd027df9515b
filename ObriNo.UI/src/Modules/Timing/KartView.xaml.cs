using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Timing
{
	/// <summary>
	/// Interaction logic for KartView.xaml
	/// </summary>
	public partial class KartView : UserControl
	{
		/// <summary>
		/// The view has no code behind.
		/// </summary>
		public KartView()
		{
		}
	}
}
