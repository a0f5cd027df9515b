/*
 * Records one competitor's run in a session: its start time, session and competitor ids, name and
 * lap count.
 */
using System;

namespace ObriNoService.Contracts.Dto
{
    public class RunInfo
    {
        public DateTime RunStartTime { get; set; }
        public int SessionId { get; set; }
        public int EventCompetitorId { get; set; }
        public int RaceCompetitorId { get; set; }
        public string CompetitorName { get; set; }
        public int NumberOfLaps { get; set; }
    }
}
