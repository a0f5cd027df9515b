/*
 * Holds the full event found under the "event" key of JalnotiaEventWrapper, adding the class list
 * and grid definitions to the same six keys that JalnotiaEventInfo reads.
 */
using System;
using System.Runtime.Serialization;

namespace ObriNoService.Integrations.Import.Privenex.Jalnotia
{
    /// <summary>
    /// An event with its classes and grids; StartTime reads like "2024-05-04T09:30:00.000Z".
    /// </summary>
    [DataContract]
    public class JalnotiaEventDetails
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "date")] public DateTime Date { get; set; }
        /// <summary>
        /// Read as text, so its format is not checked or converted here.
        /// </summary>
        [DataMember(Name = "start_time")] public string StartTime { get; set; }
        [DataMember(Name = "venue")] public JalnotiaVenue Venue { get; set; }
        [DataMember(Name = "type")] public string Type { get; set; }
        [DataMember(Name = "classes")] public JalnotiaClassInfo[] Classes { get; set; }
        [DataMember(Name = "grids")] public JalnotiaGrid[] Grids { get; set; }
    }
}
