using System.Runtime.Serialization;

namespace ObriNoService.Integrations.Import.Privenex.Jalnotia
{
    /// <summary>
    /// One driver of a team entrant.
    /// </summary>
    [DataContract]
    public class JalnotiaTeamDriver
    {
        [DataMember(Name = "customer_id")] public string CustomerId { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
    }
}
