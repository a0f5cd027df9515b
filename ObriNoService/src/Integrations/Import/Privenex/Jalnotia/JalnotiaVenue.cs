using System.Runtime.Serialization;

namespace ObriNoService.Integrations.Import.Privenex.Jalnotia
{
    /// <summary>
    /// Where an event is held.
    /// </summary>
    [DataContract]
    public class JalnotiaVenue
    {
        [DataMember(Name = "name")] public string Name { get; set; }
    }
}
