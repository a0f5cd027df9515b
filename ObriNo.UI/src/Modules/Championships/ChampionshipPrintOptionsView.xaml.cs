namespace ObriNo.UI.Modules.Championships
{
    /// <summary>
    /// Interaction logic for ChampionshipPrintOptionsView
    /// </summary>
    public partial class ChampionshipPrintOptionsView
    {
        public ChampionshipPrintOptionsView()
        {
            // Loads the XAML markup; without it, named elements stay null.
            InitializeComponent();
        }
    }
}
