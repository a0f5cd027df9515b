/*
 * A WPF user control whose constructor only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Promoters;

public partial class OfficialView : UserControl
{
    public OfficialView()
    {
        InitializeComponent();
    }
}
