using System.Collections.Generic;

namespace ObriNoService.Contracts.Dto.Import
{
    /// <summary>
    /// Defaults applied to imported events; ClassFormats overrides DefaultClassFormat per class
    /// code.
    /// </summary>
    public class ImportDefaultInfo
    {
        public HeatSettings HeatSettings { get; set; }
        public ImportFormatInfo DefaultClassFormat { get; set; }
        public Dictionary<string, ImportFormatInfo> ClassFormats { get; set; }
        public ImportTrackDefaults TrackDefaults { get; set; }
    }
}
