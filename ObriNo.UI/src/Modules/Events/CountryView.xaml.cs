using System.Windows.Controls;

namespace ObriNo.UI.Modules.Events
{
    /// <summary>
    /// Interaction logic for CountryView.xaml
    /// </summary>
    public partial class CountryView : UserControl
    {
        public CountryView()
        {
            InitializeComponent();
        }
    }
}
