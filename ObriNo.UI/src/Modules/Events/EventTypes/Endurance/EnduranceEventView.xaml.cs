namespace ObriNo.UI.Modules.Events.EventTypes.Endurance
{
	using System.Windows.Controls;

	/// <summary>
	/// Interaction logic for EnduranceEventView.xaml
	/// </summary>
	public partial class EnduranceEventView : UserControl { }
}
