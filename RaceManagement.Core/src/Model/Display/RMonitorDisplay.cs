namespace RaceManagement.Core.Model.Display
{
    /// <summary>
    /// A feed of timing data in the RMonitor protocol, served on a TCP port.
    /// </summary>
    public class RMonitorDisplay : WebSocketDisplayBase
    {
        public override string Type => "RMonitor";
    }
}
