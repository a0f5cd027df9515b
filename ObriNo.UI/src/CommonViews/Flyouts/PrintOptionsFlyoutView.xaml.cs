/*
 * WPF user control that gets its whole layout from its XAML markup.
 */
using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Interaction logic for PrintOptionsFlyoutView.xaml
    /// </summary>
    public partial class PrintOptionsFlyoutView : UserControl
    {
        public PrintOptionsFlyoutView()
        {
            // Builds the elements declared in the XAML; the control stays empty without it.
            InitializeComponent();
        }
    }
}
