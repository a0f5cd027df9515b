using System.Runtime.Serialization;

namespace ObriNoService.Integrations.Import.Privenex.Jalnotia
{
    /// <summary>
    /// Root object of an event's details; the event sits under the "event" key.
    /// </summary>
    [DataContract]
    public class JalnotiaEventWrapper
    {
        [DataMember(Name = "event")] public JalnotiaEventDetails Event { get; set; }
    }
}
