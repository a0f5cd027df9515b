/*
 * Code-behind for a user control with no logic of its own; its constructor only loads the layout
 * defined in the XAML.
 */
using Caliburn.Micro;
using MahApps.Metro.Controls;
using Newtonsoft.Json;

using System.Reactive;
using System.Reactive.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive.Flyouts
{
	/// <summary>
	/// Interaction logic for ReprintRunsPrintOptionsView.xaml
	/// </summary>
	public partial class ReprintRunsPrintOptionsView : UserControl
	{
		public ReprintRunsPrintOptionsView()
		{
			// Builds the element tree declared in the XAML.
			InitializeComponent();
		}
	}
}
