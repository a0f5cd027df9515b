/*
 * Code-behind with nothing but the constructor, which loads the XAML layout.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Timing.Flyouts.Session
{
    public partial class ResultTiebreaksView : UserControl
    {
        public ResultTiebreaksView()
        {
            InitializeComponent();
        }
    }
}
