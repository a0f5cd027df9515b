using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Dto.Decoder
{
    /// <summary>
    /// Settings of one timing loop and the decoder it is read from; DecoderId 0 for none.
    /// </summary>
    public class LoopSettingsInfo
    {
        public int LoopId { get; set; }
        public string Name { get; set; }
        public LoopType LoopType { get; set; }
        public int Sequence { get; set; }
        public bool Disabled { get; set; }
        public int DecoderId { get; set; }
        public string DecoderConnectionDetails { get; set; }
        public string Photocell1Channel { get; set; }
        public string Photocell2Channel { get; set; }
        public string ManTriggerChannel { get; set; }
        public string TimeSyncChannel { get; set; }
    }
}
