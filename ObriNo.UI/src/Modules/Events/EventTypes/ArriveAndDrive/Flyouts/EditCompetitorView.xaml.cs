namespace ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive.Flyouts
{
    /// <summary>
    /// Interaction logic for EditCompetitorView.xaml
    /// </summary>
    public partial class EditCompetitorView
    {
        public EditCompetitorView()
        {
        }
    }
}
