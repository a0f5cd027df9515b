/*
 * Maps one entrant record onto properties through DataContract names, so the snake_case keys in
 * the attributes must match the service while the property names can differ from them.
 */
using System;
using System.Runtime.Serialization;

namespace ObriNoService.Integrations.Import.Privenex.Jalnotia
{
    /// <summary>
    /// One entrant of a class.
    /// </summary>
    [DataContract]
    public class JalnotiaCompetitor
    {
        [DataMember(Name = "id")] public string Id { get; set; }
        [DataMember(Name = "customer_id")] public string CustomerId { get; set; }
        [DataMember(Name = "driver_id")] public string DriverId { get; set; }
        /// <summary>
        /// Stays null, not an empty array, when the key is absent, since no initializer sets it.
        /// </summary>
        [DataMember(Name = "merged_from")] public string[] MergedFrom { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        /// <summary>
        /// Kept as text, so a value such as "07" is not reduced to 7.
        /// </summary>
        [DataMember(Name = "number")] public string Number { get; set; }
        /// <summary>
        /// Nullable, so a missing reg_pos stays null rather than reading as 0; short limits it to
        /// 32767.
        /// </summary>
        [DataMember(Name = "reg_pos")] public short? RegistrationOrder { get; set; }
        [DataMember(Name = "group")] public string GroupCode { get; set; }
        [DataMember(Name = "novice")] public bool? IsNovice { get; set; }
        [DataMember(Name = "license_number")] public string LicenseNumber { get; set; }
        [DataMember(Name = "tx_number")] public string TransponderNumber { get; set; }
        /// <summary>
        /// A plain bool, unlike IsNovice: an absent key leaves false, so missing and false look the
        /// same, as with IsClubMember.
        /// </summary>
        [DataMember(Name = "late_entry")] public bool IsLateEntry { get; set; }
        [DataMember(Name = "club_member")] public bool IsClubMember { get; set; }
        [DataMember(Name = "membership_start")] public DateTime? MembershipStartDate { get; set; }
        [DataMember(Name = "team")] public string TeamName { get; set; }
        [DataMember(Name = "team_id")] public string ExternalTeamId { get; set; }
        [DataMember(Name = "country")] public string CountryCode { get; set; }
        [DataMember(Name = "engine")] public string Engine { get; set; }
        [DataMember(Name = "chassis")] public string Chassis { get; set; }
        [DataMember(Name = "hire_tx")] public string HireTransponder { get; set; }
        [DataMember(Name = "class")] public string SubClass { get; set; }
        [DataMember(Name = "third_party_id")] public string ThirdPartyIdentifier { get; set; }
        /// <summary>
        /// Null when the record has no drivers key.
        /// </summary>
        [DataMember(Name = "drivers")] public JalnotiaTeamDriver[] Drivers { get; set; }
    }
}
