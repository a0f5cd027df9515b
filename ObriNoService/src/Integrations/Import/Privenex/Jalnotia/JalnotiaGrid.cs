/*
 * Describes one grid definition: the classes it covers, how many races each driver enters out of
 * the total, and the races with their per-race grids.
 */
using System.Runtime.Serialization;

namespace ObriNoService.Integrations.Import.Privenex.Jalnotia
{
    /// <summary>
    /// One grid definition; its class ids name classes of the event.
    /// </summary>
    [DataContract]
    public class JalnotiaGrid
    {
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "grid_type")] public string GridType { get; set; }
        [DataMember(Name = "class_ids")] public string[] ClassIds { get; set; }
        /// <summary>
        /// Reads as zero when the key is absent, since an int member keeps its default.
        /// </summary>
        [DataMember(Name = "num_races_to_compete")] public int HeatsPerDriver { get; set; }
        [DataMember(Name = "num_total_races")] public int TotalHeats { get; set; }
        [DataMember(Name = "races")] public JalnotiaRaceInfo[] Races { get; set; }
    }
}
