/*
 * Declares the settings a heats builder exposes: the session type used for finals, separate points
 * schemes for heats and finals, and one configuration for each of two finals.
 */
using System.Collections.Generic;
using ObriNo.Core.Model;
using ObriNo.Core.Extensions;
using RaceManagement.Core.Model.SessionTypes;

namespace RaceManagement.Core.Model
{
    public interface IPremClubmanHeatsSessionBuilder
    {
        SessionTypeBase FinalsSessionType { get; set; }

        IEnumerable<PointsSchemeBase> HeatPoints { get; set; }
        IEnumerable<PointsSchemeBase> FinalPoints { get; set; }
        FinalConfiguration Final1Config { get; set; }
        FinalConfiguration Final2Config { get; set; }
    }
}
