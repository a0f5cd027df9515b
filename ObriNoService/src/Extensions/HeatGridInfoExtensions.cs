/*
 * Builds a NewRaceInfo from a HeatGridInfo DTO by loading the referenced entities by id through
 * NHibernate. The ISession overload only wraps the session in NhSessionWrapper and defers to the
 * INhSession overload, where the work happens. A positive SessionId reuses an existing session.
 * Otherwise the race is built from the DTO's name, track, session type, points schemes and grid
 * type. The DTO's qualifications are then added in their given order.
 */
using System.Collections.Generic;
using System.Linq;

using ObriNoService.Contracts.Dto;

using ISession = NHibernate.ISession;

using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.SessionTypes;

namespace ObriNoService.Extensions
{
    public static class HeatGridInfoExtensions
    {
        public static NewRaceInfo CreateNewRaceInfo(this HeatGridInfo si, ISession nhSession)
        {
            return CreateNewRaceInfo(si, new NhSessionWrapper(nhSession));
        }

        public static NewRaceInfo CreateNewRaceInfo(this HeatGridInfo si, INhSession sessionWrapper)
        {
            NewRaceInfo info;
            // Zero or a negative id means no session exists yet, so the race is described from the
            // DTO fields instead.
            if (si.SessionId > 0)
            {
                info = new NewRaceInfo(sessionWrapper.Get<Session>(si.SessionId), si.MaxInRace, si.NumberOfQualifiers);
            }
            else
            {
                // A null or empty id array gives an empty list without querying; otherwise the
                // schemes are loaded with a single IN query.
                var heatPointsSchemes = si.HeatPointsSchemeIds != null && si.HeatPointsSchemeIds.Length > 0 ? sessionWrapper.QueryOver<PointsSchemeBase>().WhereRestrictionOn(ps => ps.Id).IsIn(si.HeatPointsSchemeIds)
                    .List() : new List<PointsSchemeBase>();

                var champPointsSchemes = si.ChampPointsSchemeIds != null && si.ChampPointsSchemeIds.Length > 0 ? sessionWrapper.QueryOver<PointsSchemeBase>().WhereRestrictionOn(ps => ps.Id).IsIn(si.ChampPointsSchemeIds)
                   .List() : new List<PointsSchemeBase>();

                info = new NewRaceInfo(si.SessionName, si.TrackName, si.MaxInRace, si.NumberOfQualifiers, sessionWrapper.Get<SessionTypeBase>(si.SessionTypeId), heatPointsSchemes, champPointsSchemes,sessionWrapper.Get<GridTypeBase>(si.GridTypeId));
            }

            // A positive RaceCompetitorId loads an existing race competitor. Otherwise the event
            // competitor is used, with the DTO's 1-based Position passed as Position - 1 in a
            // short, so position 1 becomes 0.
            foreach (var hq in si.Qualifications)
            {
                if (hq.RaceCompetitorId > 0)
                    info.AddQualification(new Qualification(sessionWrapper.Get<RaceCompetitor>(hq.RaceCompetitorId)));
                else
                    info.AddQualification(new Qualification(sessionWrapper.Get<EventCompetitor>(hq.EventCompetitorId), (short)(hq.Position - 1), "", Enumerable.Empty<string>(), Enumerable.Empty<string>(), false, false, false));
            }

            return info;
        }
    }
}
