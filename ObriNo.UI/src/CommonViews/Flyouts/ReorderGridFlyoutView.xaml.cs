using System.Windows.Controls;

namespace ObriNo.UI.CommonViews.Flyouts
{
    /// <summary>
    /// Interaction logic for ReorderGridFlyoutView.xaml
    /// </summary>
    public partial class ReorderGridFlyoutView
    {
        /// <summary>
        /// Base type is UserControl, declared by the XAML root through the generated partial.
        /// </summary>
        public ReorderGridFlyoutView()
        {
            // Builds the XAML tree; named controls stay null until this returns.
            InitializeComponent();
        }
    }
}
