/*
 * A user control whose constructor only loads its XAML markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Settings.Promoters
{
    public partial class PromoterDetailsView : UserControl
    {
        public PromoterDetailsView()
        {
            InitializeComponent();
        }
    }
}
