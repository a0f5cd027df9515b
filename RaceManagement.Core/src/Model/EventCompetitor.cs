using System;
using System.Collections.Generic;
using System.Linq;
using RaceManagement.Core.Model.Maintenance;
using RaceManagement.Core.Model.Penalties;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// A competitor entered in one event, with the event's transponder, kart and booking details.
    /// Persisted entity: members are virtual so NHibernate can build lazy-loading proxies.
    /// </summary>
    public class EventCompetitor : IEntity
    {
        private ICollection<Kart> _karts = new HashSet<Kart>();
        private string _kartNumber;

        public virtual int Id { get; set; }
        public virtual Competitor Competitor { get; set; }
        public virtual CompetitorGroup Group { get; set; }
        public virtual bool IsRacing { get; set; }
        public virtual bool IsNovice { get; set; }
        public virtual bool IsMember { get; set; }
        public virtual bool IsLateEntry { get; set; }
        public virtual bool Unregistered { get; set; }
        public virtual short? RegistrationOrder { get; set; }

        /// <summary>
        /// The hire transponder, stored in the TransponderNumber column.
        /// </summary>
        public virtual int HireTransponder { get; set; }
        public virtual List<string> Drivers { get; set; }
        public virtual List<AdditionalTransponder> AdditionalTransponders { get; set; }
        public virtual string TeamName { get; set; }
        public virtual string ExternalTeamId { get; set; }
        public virtual string Chassis { get; set; }
        public virtual string Engine { get; set; }
        public virtual bool EligableForBonusPoints { get; set; }
        public virtual bool? IneligibleForChampPoints { get; set; }
        public virtual bool? IneligibleForHeatPoints { get; set; }
        public virtual double? PointsAdjustment { get; set; }
        public virtual bool? ExcludedFromMeeting { get; set; }
        public virtual PenaltyTypeBase ExclusionType { get; set; }
        public virtual string ExclusionMessage { get; set; }
        public virtual DateTime? WhenExcluded { get; set; }
        public virtual EventCompetitorBooking Booking { get; set; }
        public virtual DateTimeOffset? BookingLastChange { get; set; }
        public virtual int BookingHash { get; set; }
        public virtual bool EmailResults { get; set; }
        public virtual bool PrintLaptimes { get; set; }

        public virtual ICollection<Kart> Karts
        {
            get => _karts;
            set => _karts = value;
        }

        /// <summary>
        /// The kart number kept for the whole event, read and written through _kartNumber.
        /// </summary>
        public virtual string KartNumber
        {
            get => _kartNumber;
            set => _kartNumber = value;
        }

        /// <summary>
        /// The transponder used: the kart's when one is allocated, then the hire transponder, then
        /// the competitor's own.
        /// </summary>
        public virtual int TransponderNumber
        {
            get
            {
                var kart = Karts?.FirstOrDefault();
                if (kart != null && kart.TransponderNumber > 0)
                {
                    return kart.TransponderNumber;
                }

                return HireTransponder > 0 ? HireTransponder : Competitor?.PersonalTransponder ?? 0;
            }
        }

        public virtual RaceClass RaceClass => Competitor?.RaceClass;

        /// <summary>
        /// The competitor's sub-class, with N added for a novice.
        /// </summary>
        public virtual string SubClass
        {
            get
            {
                var parts = new[] { Competitor?.SubClass, IsNovice ? "N" : null }.Where(x => !string.IsNullOrWhiteSpace(x));
                return string.Join(" ", parts);
            }
        }

        public virtual string Number => Competitor?.Number;
        public virtual string Name => Competitor?.Name;
        public virtual string NumberAndName => $"{Number} {Name}";
        public virtual string RaceClassCode => RaceClass?.Code;
        public virtual string CompetitorGroupCode => Group?.ShortCode;
        public virtual string CompetitorGroupName => Group?.Name;

        /// <summary>
        /// Class code followed by the group code, e.g. "JUN/A".
        /// </summary>
        public virtual string FormattedGroupAndClassCode =>
            string.IsNullOrWhiteSpace(CompetitorGroupCode) || CompetitorGroupCode == RaceClassCode
                ? RaceClassCode
                : $"{RaceClassCode}/{CompetitorGroupCode}";

        /// <summary>
        /// The class shown in merged results: the group code when several groups of one class are
        /// merged, the class code when several classes are, both when both, otherwise empty.
        /// </summary>
        public virtual string FormatClassGroupCode(bool isMultiClass, bool isMultiGroup)
        {
            if (isMultiClass && isMultiGroup)
            {
                return FormattedGroupAndClassCode;
            }

            if (isMultiGroup)
            {
                return string.IsNullOrWhiteSpace(CompetitorGroupCode) ? RaceClassCode : CompetitorGroupCode;
            }

            return isMultiClass ? RaceClassCode : string.Empty;
        }

        public virtual string GetGroupName()
        {
            return Group?.Name ?? RaceClass?.Name;
        }

        public virtual string GetNumberPlateColour()
        {
            return Group != null ? Group.GetNumberPlateColour(Competitor?.SubClass, IsNovice) : RaceClass?.NumberBgColour;
        }

        public virtual string GetNumberPlateTextColour()
        {
            return Group != null ? Group.GetNumberPlateTextColour(Competitor?.SubClass, IsNovice) : RaceClass?.NumberFgColour;
        }

        public override string ToString()
        {
            return NumberAndName;
        }
    }
}
