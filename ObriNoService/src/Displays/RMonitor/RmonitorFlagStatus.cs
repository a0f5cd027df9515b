using System.ComponentModel;

namespace ObriNoService.Displays.RMonitor
{
    /// <summary>
    /// The flag field of the RMonitor heartbeat; each description is the text sent.
    /// </summary>
    public enum RmonitorFlagStatus
    {
        [Description("")]
        None,

        [Description("Green")]
        Green,

        [Description("Yellow")]
        Yellow,

        [Description("Red")]
        Red,

        [Description("Finish")]
        Finish
    }
}
