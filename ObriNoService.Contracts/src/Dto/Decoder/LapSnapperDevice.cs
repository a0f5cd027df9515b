namespace ObriNoService.Contracts.Dto.Decoder
{
    /// <summary>
    /// LapSnapper device found on the network.
    /// </summary>
    public class LapSnapperDevice
    {
        public string DeviceId { get; set; }
        public string IpAddress { get; set; }
    }
}
