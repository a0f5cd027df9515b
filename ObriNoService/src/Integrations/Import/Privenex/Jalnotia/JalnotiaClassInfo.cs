/*
 * Holds one class as read from JALNOTIA JSON, with its groups and entrants; the JSON fields
 * champ_code and entrants fill ClassCode and Competitors, so the JSON names and property names
 * differ.
 */
using System.Runtime.Serialization;

namespace ObriNoService.Integrations.Import.Privenex.Jalnotia
{
    [DataContract]
    public class JalnotiaClassInfo
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "name")] public string ClassName { get; set; }
        [DataMember(Name = "champ_code")] public string ClassCode { get; set; }
        [DataMember(Name = "team_event")] public bool IsTeamEvent { get; set; }
        [DataMember(Name = "groups")] public JalnotiaClassGroup[] Groups { get; set; }
        [DataMember(Name = "entrants")] public JalnotiaCompetitor[] Competitors { get; set; }
    }
}
