/*
 * Records the grid position one competitor held in one event.
 */
namespace RaceManagement.Core.Model
{
    public class CompetitorGrid
    {
        public Competitor Competitor { get; set; }
        public Event Event { get; set; }
        public short GridPosition { get; set; }
    }
}
