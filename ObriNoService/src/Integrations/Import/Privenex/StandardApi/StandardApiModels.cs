/*
 * Defines the data contracts that Standard API payloads deserialize into, with each DataMember
 * name giving the snake_case key a property binds to. A details payload arrives under the "event"
 * key. It nests classes, which hold competitors and optional groups, beside grids, which hold
 * races whose grid entries list class codes and competitor positions. Class codes and competitor
 * ids link these parts: grids and race grids name classes by class_code, and race competitors name
 * entrants by competitor_id.
 */
using System;
using System.Runtime.Serialization;

namespace ObriNoService.Integrations.Import.Privenex.StandardApi
{
    [DataContract]
    public class StandardApiEventWrapper
    {
        [DataMember(Name = "event")]
        public StandardApiEventDetails Event { get; set; }
    }

    [DataContract]
    public class StandardApiEventInfo
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// The mapper keeps only the date part; the time comes from start_time.
        /// </summary>
        [DataMember(Name = "date")]
        public DateTime Date { get; set; }

        /// <summary>
        /// Expected in two-digit hh:mm form; anything else makes the mapper use 10:00.
        /// </summary>
        [DataMember(Name = "start_time")]
        public string StartTime { get; set; }

        /// <summary>
        /// Bound to the track_name key and mapped to the event's circuit.
        /// </summary>
        [DataMember(Name = "track_name")]
        public string VenueName { get; set; }

        /// <summary>
        /// RACE and TEST are recognised; every other value maps to practice.
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; set; }
    }

    [DataContract]
    public class StandardApiEventDetails
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "date")]
        public DateTime Date { get; set; }

        [DataMember(Name = "start_time")]
        public string StartTime { get; set; }

        [DataMember(Name = "track_name")]
        public string TrackName { get; set; }

        /// <summary>
        /// Each class_code must be unique, because the mapper builds a dictionary keyed on it.
        /// </summary>
        [DataMember(Name = "classes")]
        public StandardApiClassInfo[] Classes { get; set; }

        /// <summary>
        /// May be absent, in which case the mapper puts each class in its own group and produces no
        /// heats.
        /// </summary>
        [DataMember(Name = "grids")]
        public StandardApiGrids[] Grids { get; set; }
        [DataMember(Name = "type")]
        public string Type { get; set; }
    }

    [DataContract]
    public class StandardApiClassInfo
    {
        [DataMember(Name = "class_code")]
        public string ClassCode { get; set; }

        [DataMember(Name = "name")]
        public string ClassName { get; set; }

        [DataMember(Name = "competitors")]
        public StandardApiCompetitor[] Competitors { get; set; }

        /// <summary>
        /// Optional; a missing array is treated as empty.
        /// </summary>
        [DataMember(Name = "groups")]
        public StandardApiClassGroup[] Groups { get; set; }
    }

    [DataContract]
    public class StandardApiClassGroup
    {
        [DataMember(Name = "code")]
        public string Code { get; set; }
        [DataMember(Name = "name")]
        public string Name { get; set; }
    }

    [DataContract]
    public class StandardApiCompetitor
    {
        /// <summary>
        /// Becomes both the external and the customer id, and ids repeated within one class produce
        /// warnings.
        /// </summary>
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "number")]
        public string Number { get; set; }

        [DataMember(Name = "reg_pos")]
        public short? RegistrationOrder { get; set; }

        [DataMember(Name = "group")]
        public string GroupCode { get; set; }

        [DataMember(Name = "novice")]
        public bool? IsNovice { get; set; }

        [DataMember(Name = "license_number")]
        public string LicenseNumber { get; set; }

        /// <summary>
        /// Sent as a string and parsed to an integer; non-numeric values become null, as with
        /// hire_tx.
        /// </summary>
        [DataMember(Name = "tx_number")]
        public string TransponderNumber { get; set; }

        [DataMember(Name = "late_entry")]
        public bool IsLateEntry { get; set; }

        [DataMember(Name = "club_member")]
        public bool IsClubMember { get; set; }

        [DataMember(Name = "team")]
        public string TeamName { get; set; }

        /// <summary>
        /// GBR is converted to GB; other codes are kept as sent.
        /// </summary>
        [DataMember(Name = "country")]
        public string CountryCode { get; set; }

        [DataMember(Name = "engine")]
        public string Engine { get; set; }

        [DataMember(Name = "chassis")]
        public string Chassis { get; set; }

        [DataMember(Name = "hire_tx")]
        public string HireTransponder { get; set; }

        /// <summary>
        /// Bound to the "class" key but mapped to the competitor's sub class, not to its class
        /// code.
        /// </summary>
        [DataMember(Name = "class")]
        public string SubClass { get; set; }

        [DataMember(Name = "third_party_id")]
        public string ThirdPartyIdentifier { get; set; }
    }

    [DataContract]
    public class StandardApiGrids
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "grid_type")]
        public string GridType { get; set; } 

        /// <summary>
        /// Codes that match no class in the event's classes are ignored when grouping.
        /// </summary>
        [DataMember(Name = "class_codes")]
        public string[] ClassCodes { get; set; }

        /// <summary>
        /// Copied to HeatsPerDriver on the class group and to HeatsPerCompetitor on each heat.
        /// </summary>
        [DataMember(Name = "num_races_to_compete")]
        public int HeatsPerDriver { get; set; }

        [DataMember(Name = "num_total_races")]
        public int TotalHeats { get; set; }

        /// <summary>
        /// Must be present whenever grids are sent, because the mapper enumerates it for both the
        /// group and its heats.
        /// </summary>
        [DataMember(Name = "races")]
        public StandardApiRaceInfo[] Races { get; set; }
    }

    [DataContract]
    public class StandardApiRaceInfo
    {
        [DataMember(Name = "number")]
        public int Number { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Bound to the singular "grid" key; each entry becomes a separate heat.
        /// </summary>
        [DataMember(Name = "grid")]
        public StandardApiRaceGrid[] Grids { get; set; }
    }

    [DataContract]
    public class StandardApiRaceGrid
    {
        /// <summary>
        /// Entries with null class codes are skipped when heats are built.
        /// </summary>
        [DataMember(Name = "class_codes")]
        public string[] ClassCodes { get; set; }
        [DataMember(Name = "competitors")]
        public StandardApiRaceCompetitor[] Competitors { get; set; }
    }

    [DataContract]
    public class StandardApiRaceCompetitor
    {
        /// <summary>
        /// Refers to a competitor's id and is copied as the heat grid's external competitor id.
        /// </summary>
        [DataMember(Name = "competitor_id")]
        public string CompetitorId { get; set; }

        [DataMember(Name = "pos")]
        public int Position { get; set; }
    }

    public class StandardApiRaceCompetitorDriver
    {
        [DataMember(Name = "id")]
        public int Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }
    }
}
