/*
 * Data carrier for one booked competitor as read from the booking system. It holds the booking and
 * customer ids, name and display flags, class and group codes, team details, transponders,
 * membership, equipment and result options, plus a BookingHash. Several optional values are
 * nullable: registration order, novice flag, both transponders, membership start and last change
 * time. Team events list their drivers in TeamDriverNames as ImportTeamDriverDetails entries, each
 * a competitor id string and a name.
 */
using System;

namespace ObriNoService.Contracts.Dto.Import
{
    /// <summary>
    /// A booked competitor as read from the booking system, used to add it to the event.
    /// </summary>
    public class ImportEventCompetitorDetails
    {
        public string ExternalId { get; set; }
        public string CustomerId { get; set; }
        public bool IsCareOf { get; set; }
        /// <summary>
        /// Customer ids of booking accounts merged into this one.
        /// </summary>
        public string[] MergedFromCustomerIds { get; set; }
        public string PrivenexId { get; set; }
        public string Name { get; set; }
        public string ResultsNickname { get; set; }
        public bool HideOnResults { get; set; }
        public bool Unregistered { get; set; }
        public string Number { get; set; }
        public string ExternalClassId { get; set; }
        public string ClassCode { get; set; }
        public bool SignedOn { get; set; }
        public string SubClass { get; set; }
        public string CompetitorGroupCode { get; set; }
        public string TeamName { get; set; }
        public string ExternalTeamId { get; set; }
        public string ImageUri { get; set; }
        /// <summary>
        /// Nullable short, so a missing order stays distinct from 0.
        /// </summary>
        public short? RegistrationOrder { get; set; }
        /// <summary>
        /// Nullable bool, so it has three states: true, false and unset.
        /// </summary>
        public bool? IsNovice { get; set; }
        public string LicenseNumber { get; set; }
        /// <summary>
        /// Both transponder fields are nullable ints, so having no transponder stays distinct from
        /// 0.
        /// </summary>
        public int? TransponderNumber { get; set; }
        public int? HireTransponder { get; set; }
        public bool IsLateEntry { get; set; }
        public bool IsClubMember { get; set; }
        public DateTime? MembershipStartDate { get; set; }
        public string CountryCode { get; set; }
        public string Chassis { get; set; }
        public string Engine { get; set; }
        public ImportTeamDriverDetails[] TeamDriverNames { get; set; }
        public bool EmailResults { get; set; }
        public bool PrintLaptimes { get; set; }
        public string ThirdPartyId { get; set; }
        /// <summary>
        /// DateTimeOffset keeps the offset that comes with the time.
        /// </summary>
        public DateTimeOffset? LastChanged { get; set; }
        /// <summary>
        /// Plain int, of the same type as the NewBookingHash that ImportCompetitorChange stores on
        /// the competitor.
        /// </summary>
        public int BookingHash { get; set; }
    }
}
