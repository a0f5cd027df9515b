using System.Collections.Generic;

namespace ObriNoService.Contracts.Dto.Import
{
    /// <summary>
    /// Track chosen for imported events, per class code with a default for the rest. Used only
    /// when Enabled.
    /// </summary>
    public class ImportTrackDefaults
    {
        public bool Enabled { get; set; }
        public int? DefaultTrackId { get; set; }
        public Dictionary<string, int> ClassDefaultTracks { get; set; }
    }
}
