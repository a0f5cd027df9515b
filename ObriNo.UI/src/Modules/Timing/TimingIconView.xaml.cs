using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Timing
{
	/// <summary>
	/// Interaction logic for TimingIconView.xaml
	/// </summary>
	public partial class TimingIconView : UserControl
	{
		/// <summary>
		/// The view has no code behind.
		/// </summary>
		public TimingIconView()
		{
		}
	}
}
