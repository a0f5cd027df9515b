using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events.Templates;

/// <summary>
/// Interaction logic for EnduranceTemplateView.xaml
/// </summary>
public partial class EnduranceTemplateView : UserControl
{
    /// <summary>
    /// Names like NumQualResults are convention binding keys and must keep matching view-model
    /// property names.
    /// </summary>
    public EnduranceTemplateView()
    {
    }
}
