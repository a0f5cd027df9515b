namespace ObriNo.UI.Shell
{
    /// <summary>
    /// The state of the driver notification (e-flag) displays.
    /// </summary>
    public class EflagDisplayViewModel : DisplayViewModel
    {
    }
}
