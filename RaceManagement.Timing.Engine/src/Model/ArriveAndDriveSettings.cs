/*
 * Plain settings holder for an enable flag, session length text, delay between sessions, and
 * promoter and track ids.
 */
using System;

namespace RaceManagement.Timing.Engine.Model
{
    public class ArriveAndDriveSettings
    {
        public bool Enabled { get; set; }
        public string SessionLength { get; set; }
        public TimeSpan DelayBetweenSessions { get; set; }
        public int PromoterId { get; set; }
        public int TrackId { get; set; }
    }
}
