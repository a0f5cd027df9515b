/*
 * Maps a code-and-name pair from JALNOTIA JSON onto a class group through DataContract member
 * names.
 */
using System.Runtime.Serialization;

namespace ObriNoService.Integrations.Import.Privenex.Jalnotia
{
    [DataContract]
    public class JalnotiaClassGroup
    {
        [DataMember(Name = "code")] public string Code { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
    }
}
