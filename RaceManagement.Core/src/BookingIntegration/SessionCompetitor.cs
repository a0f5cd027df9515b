/*
 * Pairs a competitor, as an id and as a loaded object, with a position within a session.
 */
namespace RaceManagement.Core.BookingIntegration
{
    public class SessionCompetitor
    {
        public int eid { get; set; }
        public int Position { get; set; }
        public int CompetitorId { get; set; }
        public Model.Competitor Competitor { get; set; }
    }
}
