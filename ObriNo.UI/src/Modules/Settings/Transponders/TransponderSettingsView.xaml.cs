using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Transponders
{
    public partial class TransponderSettingsView : UserControl
    {
    }
}
