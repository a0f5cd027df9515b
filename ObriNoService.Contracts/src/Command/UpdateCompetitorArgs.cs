/*
 * Carries changes to one event competitor, from name, number and transponders to membership,
 * eligibility and team drivers. It gets back an EventCompetitorId in the reply. Most fields are
 * nullable, so a null stands apart from a real value such as false or 0.
 */
using System;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class UpdateCompetitorArgs : CommandArgsBase<UpdateCompetitorArgs.Response>
    {
        public int EventId { get; set; }
        public int EventCompetitorId { get; set; }
        public bool? IsRacing { get; set; }

        /// <summary>
        /// An optional race-competitor id, sent alongside the required EventCompetitorId.
        /// </summary>
        public int? RaceCompetitorId { get; set; }
        public string CompetitorName { get; set; }
        public string ResultsNickname { get; set; }
        public string CompetitorNumber { get; set; }
        public bool? HideOnResults { get; set; }
        public string SubClass { get; set; }
        public int? PersonalTx { get; set; }
        public int? HireTx { get; set; }
        public bool? IsNovice { get; set; }
        public string TeamName { get; set; }
        /// <summary>
        /// An array of names; null and empty are distinct values.
        /// </summary>
        public string[] TeamDrivers { get; set; }
        public string Chassis { get; set; }
        public string Engine { get; set; }

        public bool? IsMember { get; set; }
        public bool? IsLateEntry { get; set; }
        public short? RegistrationOrder { get; set; }

        public int? GroupId { get; set; }

        public string LicenseNumber { get; set; }
        public string ExternalId { get; set; }
        public string ThirdPartyId { get; set; }

        public DateTime? MembershipStartDate { get; set; }

        public bool? IneligibleForChampPoints { get; set; }

        public bool? IneligibleForHeatPoints { get; set; }

        public bool? EligableForBonusPoints { get; set; }

        public string CountryCode { get; set; }

        /// <summary>
        /// An array of AdditionalTransponderInfo from the Dto namespace, kept separate from
        /// PersonalTx and HireTx.
        /// </summary>
        public AdditionalTransponderInfo[] AdditionalTransponders { get; set; }
        
        public static readonly string Command = "UPDCOMP";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return UpdateCompetitorArgs.Command;
                }
            }

            /// <summary>
            /// The reply's own EventCompetitorId, separate from the request field of the same name.
            /// </summary>
            public int EventCompetitorId { get; set; }

            public Response()
            {

            }
        }
    }
}
