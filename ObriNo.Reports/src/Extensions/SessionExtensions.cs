/*
 * Converts a Session, a CurrentResult or a list of NewRaceInfo into SessionGrid objects holding
 * session details and an ordered competitor list. All three sort competitors by position, record
 * each one's zero-based overall index, group by class code when splitting by class (otherwise all
 * share one empty-string group), order groups by their earliest overall index, and number
 * competitors within each group from zero. GetGridTiebreak supplies the tiebreak text for all
 * three.
 */
using ObriNo.Reports.Model;
using RaceManagement.Core.Model;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.Tiebreaks;
using System;
using System.Collections.Generic;
using System.Linq;
using ObriNo.Core.Enums;

namespace ObriNo.Reports.Extensions
{
    public static class SessionExtensions
    {
        /// <summary>
        /// Lazy projection; each enumeration of the result rebuilds the grids.
        /// </summary>
        public static IEnumerable<SessionGrid> ToSessionGridV2(this IEnumerable<Session> sessions)
        {
            return sessions.Select(s => s.ToSessionGridV2());
        }

        public static SessionGrid ToSessionGridV2(this Session s)
        {
            // Drivers are joined with "/" only for team events with a non-null Drivers list;
            // otherwise TeamDriverName stays null.
            var showTeamDriverNames = s.Event.CompetitorType == EventCompetitorType.Team;

            // With grid order A (class X), B (class Y), C (class X) and split by class, group X
            // has earliest index 0 and Y has 1, so the list reads A (overall 0, class 0), C
            // (overall 2, class 1), B (overall 1, class 0). The exported SplitGridByClass flag
            // also needs more than one group, but grouping follows s.SplitGridByClass alone.
            return new SessionGrid
            {
                Number = s.Number,
                Name = s.FullName,
                TrackName = s.Track.Name,
                GridType = s.Track.GridType,
                GridVersion = s.GridVersion,
                Tiebreak = GetGridTiebreak(s),
                SplitGridByClass = s.SplitGridByClass && s.GroupCount > 1,
                EventCompetitorType = s.Event.CompetitorType,

                Competitors = s.ActiveRaceCompetitors.OrderBy(x => x.GridPosition).Select((q, pos) => Tuple.Create(q, pos, s.SplitGridByClass ? q.RaceClassCode : ""))
                    .GroupBy(x => x.Item3)
                    .OrderBy(x => x.Min(y => y.Item2))
                    .SelectMany(g => g.Select((q, cp) => new SessionGridCompetitor
                    {
                        Number = q.Item1.CompetitorNumber,
                        Name = q.Item1.CompetitorName,
                        TeamDriverName = !showTeamDriverNames || q.Item1.Drivers == null ? null : string.Join("/", q.Item1.Drivers),
                        GridPosition = q.Item1.GridPosition,
                        OverallPosition = q.Item2,
                        ClassGridPosition = cp,
                        IsRacing = q.Item1.IsRacing,
                        IsOwnerDriver = q.Item1.IsOwnerDriver,
                        RaceClassCode = q.Item1.RaceClassCode,
                        RaceClassName = q.Item1.RaceClassName,
                        Group = q.Item1.GroupName,
                        IsNovice = q.Item1.IsNovice,
                        SubClass = q.Item1.SubClassExcNovice,
                        Qualification = q.Item1.Qualification,
                        GridBreakdown = q.Item1.QualificationBreakdown
                    })).ToList()
            };
        }

        private static string GetGridTiebreak(Session s)
        {
            // A session without GridTiebreak passes null, which comes back as null when the grid
            // type uses tiebreaks.
            return GetGridTiebreak(s.GridType, s.GridTiebreak?.Name);
        }

        private static string GetGridTiebreak(GridTypeBase gridType, string tiebreak)
        {
            // Tiebreak text is kept only when a grid type exists and its category is not None;
            // otherwise an empty string is returned.
            return gridType != null && gridType.TiebreakCategory != TiebreakCategory.None ? tiebreak : "";
        }

        /// <summary>
        /// Order comes from each result's Position, the grid position is whatever the caller's
        /// delegate returns, and the shown number depends on numberDisplayMode.
        /// </summary>
        public static SessionGrid ToSessionGridV2(this CurrentResult result, System.Func<CompetitorInfo, short> gridPosition, NumberDisplayMode numberDisplayMode)
        {
            var s = result.Session;
            var showTeamDriverNames = s.Event.CompetitorType == EventCompetitorType.Team;

            // Every result is marked racing with empty qualification text and breakdown; team
            // events take the single DriverName, others get null.
            return new SessionGrid
            {
                Number = s.Number,
                Name = s.FullName,
                TrackName = s.Track.Name,
                GridType = s.Track.GridType,
                GridVersion = s.GridVersion,
                Tiebreak = GetGridTiebreak(s),
                SplitGridByClass = s.SplitGridByClass && s.GroupCount > 1,
                EventCompetitorType = s.Event.CompetitorType,

                Competitors = result.Result.OrderBy(r => r.Position).Select((r, pos) => Tuple.Create(r, pos, s.SplitGridByClass ? r.CompetitorClass : "")).GroupBy(x => x.Item3)
                    .OrderBy(x => x.Min(y => y.Item2))
                    .SelectMany(g => g.Select((r, cp) => new SessionGridCompetitor
                    {
                        Number = r.Item1.CompetitorOrKartNumber(numberDisplayMode),
                        Name = r.Item1.CompetitorName,
                        TeamDriverName = !showTeamDriverNames ? null : r.Item1.DriverName,
                        GridPosition = gridPosition(r.Item1),
                        OverallPosition = r.Item2,
                        ClassGridPosition = cp,
                        IsRacing = true,
                        IsOwnerDriver = r.Item1.IsOwnerDriver,
                        RaceClassCode = r.Item1.CompetitorClass,
                        RaceClassName = r.Item1.CompetitorClassName,
                        Group = r.Item1.GroupName,
                        IsNovice = r.Item1.IsNovice,
                        SubClass = r.Item1.CompetitorSubClass,
                        Qualification = "",
                        GridBreakdown = new List<string>()
                    })).ToList()
            };
        }

        /// <summary>
        /// Races are numbered from 1 by their place in the sequence; grid type comes from the track
        /// argument while the tiebreak check uses the race's own GridType.
        /// </summary>
        public static IEnumerable<SessionGrid> ToSessionGridV2(this IEnumerable<NewRaceInfo> races, Track track, EventCompetitorType competitorType)
        {
            // Removed or non-racing qualifications are filtered after sorting but before indexing,
            // so overall positions stay contiguous from zero. Team events join drivers with " / ",
            // others get an empty string. A null Number becomes empty only when RaceCompetitor is
            // null.
            return races.Select((s, raceNumber) => new SessionGrid
            {
                Number = raceNumber + 1,
                Name = s.RaceName,
                TrackName = s.TrackName,
                GridType = track.GridType,
                GridVersion = s.GridVersion,
                Tiebreak = GetGridTiebreak(s.GridType, s.GridTiebreak),
                SplitGridByClass = s.SplitByClass,
                EventCompetitorType = competitorType,
                Competitors = s.Qualifications.OrderBy(x => x.Position)
                    .Where(q => !q.RaceCompetitor.Removed && q.IsRacing)
                    .Select((q, pos) => Tuple.Create(q, pos, s.SplitByClass ? q.ClassCode : ""))
                    .GroupBy(x => x.Item3)
                    .OrderBy(x => x.Min(y => y.Item2))
                    .SelectMany(g => g.Select((q, cp) => new SessionGridCompetitor
                    {
                        Number = q.Item1.RaceCompetitor != null ? q.Item1.Number : q.Item1.Number ?? string.Empty,
                        Name = q.Item1.Name,
                        TeamDriverName = competitorType == EventCompetitorType.Team ? string.Join(" / ", q.Item1.TeamDrivers) : "",
                        GridPosition = q.Item1.Position,
                        OverallPosition = q.Item2,
                        ClassGridPosition = cp,
                        IsRacing = q.Item1.IsRacing,
                        IsOwnerDriver = q.Item1.IsOwnerDriver,
                        RaceClassCode = q.Item1.ClassCode,
                        RaceClassName = q.Item1.ClassName,
                        Group = q.Item1.GroupName,
                        IsNovice = q.Item1.IsNovice,
                        SubClass = q.Item1.SubClass,
                        Qualification = q.Item1.QualificationText,
                        GridBreakdown = q.Item1.QualificationBreakdown
                    })).ToList()
            });
        }
    }
}
