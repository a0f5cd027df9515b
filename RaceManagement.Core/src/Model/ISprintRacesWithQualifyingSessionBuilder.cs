using System.Collections.Generic;
using ObriNo.Core.Model;
using RaceManagement.Core.Model.Grids;
using RaceManagement.Core.Model.SessionTypes;

namespace RaceManagement.Core.Model
{
    /// <summary>
    /// Settings a caller fills in on a sprint-races builder before the races are created: points
    /// and grids for each final, and the session types and durations.
    /// </summary>
    public interface ISprintRacesWithQualifyingSessionBuilder
    {
        PointsSchemeBase QualifyingPoints { get; set; }
        PointsSchemeBase BFinal1Points { get; set; }
        PointsSchemeBase BFinal2Points { get; set; }
        PointsSchemeBase AFinalPoints { get; set; }
        FinalConfiguration AFinal1Config { get; set; }
        FinalConfiguration BFinal1Config { get; set; }
        FinalConfiguration AFinal2Config { get; set; }
        FinalConfiguration BFinal2Config { get; set; }
        SessionTypeBase FinalsSessionType { get; set; }
        SessionDuration QualifyingDuration { get; set; }
        SessionDuration FinalDuration { get; set; }

        List<NewRaceInfo> CreateRaces(int numberOfGroups, SessionTypeBase qualifyingSessionType, GridTypeBase gridType, Track track);

        List<Session> CreateSessions(Event @event, List<NewRaceInfo> newRaces);
    }
}
