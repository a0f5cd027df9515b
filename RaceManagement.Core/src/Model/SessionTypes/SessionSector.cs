using System.Collections.Generic;

namespace RaceManagement.Core.Model.SessionTypes
{
    /// <summary>
    /// The sector ending at one loop on one lap of the session, with every competitor's time
    /// through it.
    /// </summary>
    public class SessionSector
    {
        public SessionSector(int sessionLapNumber, Loop loop, IReadOnlyList<CompetitorSector> competitorSectors)
        {
            SessionLapNumber = sessionLapNumber;
            Loop = loop;
            CompetitorSectors = competitorSectors;
        }

        public int SessionLapNumber { get; }

        public Loop Loop { get; }

        public IReadOnlyList<CompetitorSector> CompetitorSectors { get; }
    }
}
