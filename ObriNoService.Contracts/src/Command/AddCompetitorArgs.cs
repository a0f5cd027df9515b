/*
 * Carries the request that adds an event competitor or updates an existing one. EventId and
 * RaceClassId are the only values always sent; every other field is nullable, a string or an
 * array. The reply carries nullable event and race competitor ids, and passing the returned
 * EventCompetitorId back in a later call updates that entry instead of adding a new one.
 */
using System;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    /// <summary>
    /// Adds a competitor to an event, or updates an existing event competitor when
    /// EventCompetitorId is given. Null fields leave the stored value unchanged.
    /// </summary>
    public class AddCompetitorArgs : CommandArgsBase<AddCompetitorArgs.Response>
    {
        /// <summary>
        /// Response.CommandId returns this field, so the request and its reply share the ADDCMP id.
        /// </summary>
        public static readonly string Command = "ADDCMP";

        public int EventId { get; set; }
        public int RaceClassId { get; set; }
        public int? CompetitorId { get; set; }
        public int? EventCompetitorId { get; set; }
        public string CompetitorName { get; set; }
        public bool? HideOnResults { get; set; }
        public string ResultsNickname { get; set; }
        public string CompetitorNumber { get; set; }
        public string SubClass { get; set; }
        /// <summary>
        /// When set, the competitor is also placed in this session.
        /// </summary>
        public int? SessionId { get; set; }
        public int? PersonalTx { get; set; }
        public int? HireTx { get; set; }
        public int? KartId { get; set; }
        public bool? IsNovice { get; set; }
        public string TeamName { get; set; }
        public string Chassis { get; set; }
        public string Engine { get; set; }
        public bool? IsMember { get; set; }
        public bool? IsLateEntry { get; set; }
        /// <summary>
        /// RegistrationOrder is a short, so its values are limited to -32768 to 32767.
        /// </summary>
        public short? RegistrationOrder { get; set; }
        public int? GroupId { get; set; }
        public string LicenseNumber { get; set; }
        public string ExternalId { get; set; }
        public bool? IsRacing { get; set; }
        /// <summary>
        /// Because MembershipStartDate is nullable, leaving it null keeps the stored date, while
        /// setting it sends a new one.
        /// </summary>
        public DateTime? MembershipStartDate { get; set; }
        public string[] TeamDrivers { get; set; }
        public bool? IneligibleForChampPoints { get; set; }
        public bool? IneligibleForHeatPoints { get; set; }
        public bool? EligableForBonusPoints { get; set; }
        public string CountryCode { get; set; }
        public AdditionalTransponderInfo[] AdditionalTransponders { get; set; }
        public string ThirdPartyId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            /// <summary>
            /// Both ids are nullable, so a caller must check each one for null before using it.
            /// </summary>
            public int? EventCompetitorId { get; set; }
            public int? RaceCompetitorId { get; set; }
        }
    }
}
