/*
 * Holds one entry of the service's event list, with no classes or grids.
 */
using System;
using System.Runtime.Serialization;

namespace ObriNoService.Integrations.Import.Privenex.Jalnotia
{
    /// <summary>
    /// Event as listed by the service; StartTime reads like "2024-05-04 09:30:00 UTC".
    /// </summary>
    [DataContract]
    public class JalnotiaEventInfo
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "date")] public DateTime Date { get; set; }
        /// <summary>
        /// Its layout differs from the start_time of JalnotiaEventDetails, so code reading both
        /// must handle each form.
        /// </summary>
        [DataMember(Name = "start_time")] public string StartTime { get; set; }
        [DataMember(Name = "venue")] public JalnotiaVenue Venue { get; set; }
        [DataMember(Name = "type")] public string Type { get; set; }
    }
}
