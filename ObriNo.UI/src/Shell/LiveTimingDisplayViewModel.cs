namespace ObriNo.UI.Shell
{
    /// <summary>
    /// The state of the web publisher.
    /// </summary>
    public class LiveTimingDisplayViewModel : DisplayViewModel
    {
    }
}
