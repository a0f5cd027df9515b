using System.Collections.Generic;

namespace RaceManagement.Core.Model.SessionTypes
{
    /// <summary>
    /// The sector ending at one loop, with every competitor's time through it.
    /// </summary>
    public class SessionSector
    {
        public SessionSector(Loop loop, IReadOnlyList<CompetitorSector> competitorSectors)
        {
            Loop = loop;
            CompetitorSectors = competitorSectors;
        }

        public Loop Loop { get; }

        public IReadOnlyList<CompetitorSector> CompetitorSectors { get; }
    }
}
