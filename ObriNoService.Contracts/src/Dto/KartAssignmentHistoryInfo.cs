/*
 * Data carrier for one kart change: which session and competitor, the old and new kart ids and
 * numbers, the time of the change, and nullable old and new transponders.
 */
using System;

namespace ObriNoService.Contracts.Dto
{
    /// <summary>
    /// One change of kart for a race competitor in a session.
    /// </summary>
    public class KartAssignmentHistoryInfo
    {
        public int KartAssignmentHistoryId { get; set; }
        public int SessionId { get; set; }
        public int RaceCompetitorId { get; set; }
        public string RaceCompetitorName { get; set; }
        public int OldKartId { get; set; }
        public string OldKartNumber { get; set; }
        public int NewKartId { get; set; }
        public string NewKartNumber { get; set; }
        public DateTime ChangeTime { get; set; }
        public int? OldTransponder { get; set; }
        public int? NewTransponder { get; set; }
    }
}
