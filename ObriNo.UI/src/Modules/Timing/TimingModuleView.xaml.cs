/*
 * Declares a WPF user control whose code-behind half adds only a parameterless constructor with an
 * empty body.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Timing
{
    /// <summary>
    ///     Interaction logic for TimingModuleView.xaml
    /// </summary>
    public partial class TimingModuleView : UserControl
    {
        #region Constructors 

        public TimingModuleView()
        {
        }

        #endregion
    }
}
