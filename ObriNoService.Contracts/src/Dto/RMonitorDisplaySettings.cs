/*
 * Settings for an RMonitor feed display, adding only a port to DisplayBase.
 */
namespace ObriNoService.Contracts.Dto
{
    public class RMonitorDisplaySettings : DisplayBase
    {
        public int Port { get; set; }
    }
}
