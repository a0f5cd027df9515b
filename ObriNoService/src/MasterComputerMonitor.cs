namespace ObriNoService
{
    /// <summary>
    /// Resolved by TimingServer so that it exists while the server runs; nothing in the code asks
    /// it for more.
    /// </summary>
    public class MasterComputerMonitor
    {
    }
}
