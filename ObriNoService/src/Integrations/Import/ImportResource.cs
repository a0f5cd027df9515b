using System.Runtime.Serialization;

namespace ObriNoService.Integrations.Import
{
    /// <summary>
    /// A bookable resource (such as a track) of a booking source.
    /// </summary>
    [DataContract]
    public class ImportResource
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
