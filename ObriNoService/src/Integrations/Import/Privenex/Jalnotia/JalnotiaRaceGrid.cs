using System.Runtime.Serialization;

namespace ObriNoService.Integrations.Import.Privenex.Jalnotia
{
    /// <summary>
    /// The grid of one race for the classes named.
    /// </summary>
    [DataContract]
    public class JalnotiaRaceGrid
    {
        [DataMember(Name = "class_ids")] public string[] ClassIds { get; set; }
        [DataMember(Name = "competitors")] public JalnotiaRaceCompetitor[] Competitors { get; set; }
    }
}
