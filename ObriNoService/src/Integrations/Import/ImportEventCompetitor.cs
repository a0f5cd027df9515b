using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObriNoService.Integrations.Import
{
    /// <summary>
    /// One booked competitor as a booking source sends it.
    /// </summary>
    public class ImportEventCompetitor
    {
        public string ExternalId { get; set; }

        public string CustomerId { get; set; }

        public bool IsCareOf { get; set; }

        /// <summary>
        /// Customer ids the source has merged into this one.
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

        public short? RegistrationOrder { get; set; }

        public bool? IsNovice { get; set; }

        public string LicenseNumber { get; set; }

        public int? TransponderNumber { get; set; }

        public int? HireTransponder { get; set; }

        public bool IsLateEntry { get; set; }

        public bool IsClubMember { get; set; }

        public DateTime? MembershipStartDate { get; set; }

        public string CountryCode { get; set; }

        public string Chassis { get; set; }

        public string Engine { get; set; }

        public ImportTeamDriver[] TeamDriverNames { get; set; }

        public bool EmailResults { get; set; }

        public bool PrintLaptimes { get; set; }

        public string ThirdPartyId { get; set; }

        public DateTimeOffset? LastChanged { get; set; }

        /// <summary>
        /// A hash of the booking data copied onto the event competitor, stored with it so that a
        /// later import can tell whether the booking changed. It is the same in every run of the
        /// service (unlike string.GetHashCode), and leaves out LastChanged, which changes on every
        /// save at the source.
        /// </summary>
        public int GetBookingHash()
        {
            var values = new object[]
            {
                CustomerId, PrivenexId, Name, ResultsNickname, HideOnResults, Unregistered, Number, ExternalClassId, ClassCode,
                SubClass, CompetitorGroupCode, TeamName, ExternalTeamId, RegistrationOrder, IsNovice, LicenseNumber,
                TransponderNumber, HireTransponder, IsLateEntry, IsClubMember, MembershipStartDate?.ToString("O"), CountryCode,
                Chassis, Engine, EmailResults, PrintLaptimes, ThirdPartyId,
                string.Join(",", (TeamDriverNames ?? new ImportTeamDriver[0]).Select(d => d.CompetitorId + ":" + d.Name))
            };

            var text = string.Join("|", values.Select(v => v?.ToString() ?? "\0"));
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
            return BitConverter.ToInt32(hash, 0);
        }
    }
}
