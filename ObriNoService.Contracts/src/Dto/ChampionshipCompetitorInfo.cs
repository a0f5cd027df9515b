/*
 * Data holder for a competitor within one championship, with identity fields, per-event attendance
 * and scores.
 */
using System.Diagnostics;

namespace ObriNoService.Contracts.Dto
{
    [DebuggerDisplay("{Name} {CompetitorId}")]
    public class ChampionshipCompetitorInfo
    {
        public int ChampionshipId { get; set; }

        public int CompetitorId { get; set; }

        public string Number { get; set; }

        public string Name { get; set; }

        public string SubClass { get; set; }

        public string ExternalId { get; set; }

        public string LicenseNumber { get; set; }

        public EventAttendanceInfo[] Attendance { get; set; }

        /// <summary>
        /// Entries are nullable, so a score can be absent rather than zero.
        /// </summary>
        public double?[] ChampScores { get; set; }

    }
}
