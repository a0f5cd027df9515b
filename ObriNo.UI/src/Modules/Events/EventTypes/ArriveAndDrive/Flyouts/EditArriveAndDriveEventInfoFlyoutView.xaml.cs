namespace ObriNo.UI.Modules.Events.EventTypes.ArriveAndDrive.Flyouts
{
    /// <summary>
    /// Interaction logic for EditArriveAndDriveEventInfoFlyoutView.xaml
    /// </summary>
    public partial class EditArriveAndDriveEventInfoFlyoutView
    {
        public EditArriveAndDriveEventInfoFlyoutView()
        {
        }
    }
}
