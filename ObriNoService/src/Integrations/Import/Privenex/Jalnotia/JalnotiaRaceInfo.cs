/*
 * One numbered race of a JalnotiaGrid; its Grids array holds a separate grid for each set of class
 * ids racing together.
 */
using System.Runtime.Serialization;

namespace ObriNoService.Integrations.Import.Privenex.Jalnotia
{
    /// <summary>
    /// One race of a grid definition.
    /// </summary>
    [DataContract]
    public class JalnotiaRaceInfo
    {
        [DataMember(Name = "number")] public int Number { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "grid")] public JalnotiaRaceGrid[] Grids { get; set; }
    }
}
