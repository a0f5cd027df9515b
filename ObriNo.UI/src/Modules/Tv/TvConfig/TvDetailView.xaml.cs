using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace ObriNo.UI.Modules.Tv.TvConfig
{
    /// <summary>
    /// Interaction logic for TvDetailView.xaml
    /// </summary>
    // ReSharper disable once RedundantExtendsListEntry
    [SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
    public partial class TvDetailView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TvDetailView"/> class.
        /// </summary>
        public TvDetailView()
        {
            // Loads the XAML controls. Caliburn.Micro then binds Save, Delete and the input fields
            // to the view model by x:Name.
            InitializeComponent();
        }
    }
}
