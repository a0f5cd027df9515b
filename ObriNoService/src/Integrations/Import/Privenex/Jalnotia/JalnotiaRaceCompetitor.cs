/*
 * Holds one entry of a race grid as data contract serialization reads it, each property bound to
 * the member name its DataMember attribute gives.
 */
using System.Runtime.Serialization;

namespace ObriNoService.Integrations.Import.Privenex.Jalnotia
{
    /// <summary>
    /// One entrant's place on a race grid.
    /// </summary>
    [DataContract]
    public class JalnotiaRaceCompetitor
    {
        [DataMember(Name = "competitor_id")] public string CompetitorId { get; set; }
        /// <summary>
        /// When the "pos" member is absent, the property keeps its default of 0.
        /// </summary>
        [DataMember(Name = "pos")] public int Position { get; set; }
        [DataMember(Name = "drivers")] public JalnotiaRaceCompetitorDriver[] Drivers { get; set; }
    }
}
