/*
 * Maps competitors and their per-event entries to transfer objects. The generic MapCompetitorInfo
 * fills the competitor's own fields into either a CompetitorInfo or an EventCompetitorInfo. The
 * EventCompetitor overloads run that step first and then UpdateCompetitorInfo, which lays event
 * state on top. As a result, event values such as IsNovice, and Number in kart mode, replace the
 * competitor's own. Tyre types and competitor groups are also converted here, with group counts
 * taken from a given event.
 */
using System;
using System.Linq;

using ObriNo.Core.Enums;
using ObriNo.Core.Extensions;

using ObriNoService.Contracts.Dto;

using RaceManagement.Core.Extensions;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using CompetitorInfo = ObriNoService.Contracts.Dto.CompetitorInfo;

namespace ObriNoService.Extensions
{
    public static class CompetitorExtensions
    {
        /// <summary>
        /// Maps Competitor to EventCompetitorInfo DTO
        /// </summary>
        /// <param name="competitor">Competitor instance</param>
        /// <returns>CompetitorInfo instance with Competitor members</returns>
        public static EventCompetitorInfo ToEventCompetitorInfo(this Competitor competitor)
        {
            return MapCompetitorInfo(new EventCompetitorInfo(), competitor);
        }

        /// <summary>
        /// Maps Competitor to CompetitorInfo DTO
        /// </summary>
        /// <param name="competitor">Competitor instance</param>
        /// <returns>CompetitorInfo instance with Competitor members</returns>
        public static CompetitorInfo ToCompetitorInfo(this Competitor competitor)
        {
            return MapCompetitorInfo(new CompetitorInfo(), competitor);
        }

        /// <summary>
        /// The method is generic, so both DTO shapes share one mapping and the caller gets back the
        /// same instance with its concrete type. Championship and RaceClass are read through the
        /// competitor, so both must be present.
        /// </summary>
        public static TCompetitorInfo MapCompetitorInfo<TCompetitorInfo>(TCompetitorInfo dto, Competitor competitor)
            where TCompetitorInfo : CompetitorInfo
        {
            dto.CompetitorId = competitor.Id;
            dto.ChampionshipId = competitor.Championship.Id;
            dto.Number = competitor.Number;
            dto.Name = competitor.Name;
            dto.HideOnResults = competitor.HideOnResults;
            dto.ResultsNickname = competitor.ResultsNickname;

            dto.RaceClassId = competitor.RaceClass.Id;
            dto.ClassCode = competitor.RaceClass.Code;
            dto.ClassName = competitor.RaceClass.Name;
            dto.PersonalTransponder = competitor.PersonalTransponder;
            dto.SubClass = competitor.SubClass;

            dto.IsNovice = competitor.IsNovice;
            dto.ExternalId = competitor.ExternalId;
            dto.WasImported = competitor.WasImported;

            dto.LicenseNumber = competitor.LicenseNumber;
            dto.IsKartCompetitor = competitor.IsKart.IsTrue();
            dto.MembershipStartDate = competitor.MembershipStartDate;

            dto.GlobalPrivenexId = competitor.GlobalPrivenexId;
            dto.ThirdPartyId = competitor.ThirdPartyId;

            return dto;
        }

        /// <summary>
        /// Competitor fields are mapped first and event state second, so the event value wins
        /// wherever both steps set the same property.
        /// </summary>
        public static CompetitorInfo ToCompetitorInfo(this EventCompetitor eventCompetitor, NumberDisplayMode numberDisplayMode)
        {
            var ci = ToCompetitorInfo(eventCompetitor.Competitor);
            UpdateCompetitorInfo(eventCompetitor, ci, numberDisplayMode);
            return ci;
        }

        /// <summary>
        /// Runs the same two steps as the CompetitorInfo overload, but produces an
        /// EventCompetitorInfo.
        /// </summary>
        public static EventCompetitorInfo ToEventCompetitorInfo(this EventCompetitor eventCompetitor, NumberDisplayMode numberDisplayMode)
        {
            var ci = ToEventCompetitorInfo(eventCompetitor.Competitor);
            UpdateCompetitorInfo(eventCompetitor, ci, numberDisplayMode);
            return ci;
        }


        /// <summary>
        /// Updates and returns CompetitorInfo instance with event state
        /// </summary>
        public static CompetitorInfo UpdateCompetitorInfo(this EventCompetitor eventCompetitor, CompetitorInfo ci, NumberDisplayMode numberDisplayMode)
        {
            // In kart-number mode the number shown is the event's KartNumber, or else the first
            // assigned kart's number. When neither exists, FirstOrDefault gives the default value.
            // In other modes the competitor's own number from MapCompetitorInfo is kept.
            if (numberDisplayMode == NumberDisplayMode.KartNumber)
            {
                ci.Number = eventCompetitor.KartNumber ?? eventCompetitor.Karts.Select(k => k.Number).FirstOrDefault();
            }

            ci.EventCompetitorId = eventCompetitor.Id;
            ci.HireTransponder = eventCompetitor.HireTransponder;
            // Group is dereferenced directly, so the event entry must have a group.
            ci.GroupId = eventCompetitor.Group.Id;
            ci.GroupName = eventCompetitor.Group.Name;
            ci.GroupCode = eventCompetitor.Group.ShortCode;
            ci.IsNovice = eventCompetitor.IsNovice;
            ci.IsLateEntry = eventCompetitor.IsLateEntry;
            ci.RegistrationOrder = eventCompetitor.RegistrationOrder;
            ci.IsMember = eventCompetitor.IsMember;
            ci.IsRacing = eventCompetitor.IsRacing;

            ci.Engine   = eventCompetitor.Engine;
            ci.Chassis  = eventCompetitor.Chassis;
            ci.TeamName = eventCompetitor.TeamName;
            ci.IneligibleForChampPoints = eventCompetitor.IneligibleForChampPoints.IsTrue();
            ci.IneligibleForHeatPoints = eventCompetitor.IneligibleForHeatPoints.IsTrue();
            ci.EligableForBonusPoints = eventCompetitor.EligableForBonusPoints;
            // A null Drivers list becomes an empty array. CountryCode falls back to an empty
            // string when the competitor or its code is missing.
            ci.TeamDrivers = (eventCompetitor.Drivers ?? Enumerable.Empty<string>()).ToArray();
            ci.CountryCode = eventCompetitor.Competitor?.CountryCode ?? "";
            ci.AdditionalTransponders = eventCompetitor.AdditionalTransponders.Select(t => new AdditionalTransponderInfo { Transponder = t.Transponder, Name = t.Name }).ToArray();
            // Runs is empty when there is no booking or the booking has no session list. Otherwise
            // each booked session becomes a run with its id, the duration's edit value, its start
            // time and its started flag.
            ci.Runs = (eventCompetitor.Booking == null || eventCompetitor.Booking.Sessions == null ?
                        new CompetitorRunInfo[0] :
                        eventCompetitor.Booking.Sessions.Select(b => new CompetitorRunInfo { BookingId = b.Id, Duration = b.Duration.EditValue, StartTime = b.StartTime, Started = b.Started }).ToArray());

            // Info is set to an empty string on every call, which overwrites any earlier value on
            // the passed-in DTO.
            ci.Info = string.Empty;


            return ci;
        }
        
        /// <summary>
        /// Prime, Option and Wet map to the matching values, and None maps to Unknown. Any value
        /// without a case throws InvalidOperationException naming both its number and its name.
        /// </summary>
        public static TyreTypeInfo ToTyreTypeInfo(this TyreType tyreType)
        {
            switch (tyreType)
            {
                case TyreType.None:
                    return TyreTypeInfo.Unknown;

                case TyreType.Prime:
                    return TyreTypeInfo.Prime;

                case TyreType.Option:
                    return TyreTypeInfo.Option;

                case TyreType.Wet:
                    return TyreTypeInfo.Wet;

                default:
                    throw new InvalidOperationException($"{nameof(TyreTypeInfo)} is missing entry {(int)tyreType} [{tyreType}]");
            }
        }

        /// <summary>
        /// Counts are taken from the given event and include only racing entries whose group equals
        /// this group. NumberOfHeatsWithGrid counts Heat sessions that include the group by id and
        /// have at least one active race competitor. The group's own UseTxMap flag is passed to the
        /// race class mapping.
        /// </summary>
        public static CompetitorGroupInfo ToCompetitorGroupInfo(this CompetitorGroup grp, Event evt, bool isKartClass)
        {
            var gi = new CompetitorGroupInfo
                     {
                         Id = grp.Id,
                         RaceClass = grp.RaceClass.ToRaceClassInfo(grp, isKartClass, grp.UseTxMap),
                         Name = grp.Name,
                         ShortCode = grp.ShortCode,
                         IsDefault = grp.IsDefault,
                         NumberBgColourOverride = grp.NumberBgColourOverride,
                         NumberFgColourOverride = grp.NumberFgColourOverride,
                         
                         HasCompetitors = evt.EventCompetitors.Any(c => c.IsRacing && c.Group.Equals(grp)),
                         Competitors = evt.EventCompetitors.Count(c => c.IsRacing && c.Group.Equals(grp)),
                         NumberOfHeatsWithGrid = evt.Sessions.Count(s => (s.SessionType.Id == SessionTypeEnum.Heat) && s.Groups.Any(g => g.Id == grp.Id)
                                                                         && (s.ActiveRaceCompetitors.Count > 0))
                     };

            return gi;
        }
    }
}
