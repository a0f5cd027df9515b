using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto.Decoder
{
    /// <summary>
    /// External photocell and how it is connected.
    /// </summary>
    public class ExternalPhotocellSettings
    {
        public ExternalPhotocellType Type { get; set; }
        public PhotocellConnectionType ConnectionType { get; set; }
        public string ConnectionString { get; set; }
        public bool AutoStartClockOnPhotocellStart { get; set; }
    }
}
