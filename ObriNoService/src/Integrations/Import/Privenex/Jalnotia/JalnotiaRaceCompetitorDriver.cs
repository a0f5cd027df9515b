using System.Runtime.Serialization;

namespace ObriNoService.Integrations.Import.Privenex.Jalnotia
{
    /// <summary>
    /// A driver named on a race grid entry.
    /// </summary>
    [DataContract]
    public class JalnotiaRaceCompetitorDriver
    {
        [DataMember(Name = "name")] public string Name { get; set; }
    }
}
