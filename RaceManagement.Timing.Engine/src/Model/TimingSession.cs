/*
 * Mutable session settings: an optional race start as both a DateTime and a TimeStamp, the race
 * status, the AutoAssignTx switch and the group names taking part.
 */
using System;
using System.Collections.Generic;
using ObriNo.Core.Model;
using RaceManagement.Core.Model;

namespace RaceManagement.Timing.Engine.Model
{
    public class TimingSession
    {
        public DateTime? RaceStartTime { get; set; }
        public TimeStamp? RaceStartTimestamp { get; set; }
        public RaceStatus Status { get; set; }
        public bool AutoAssignTx { get; set; }
        public IEnumerable<string> Groups { get; set; }
    }
}
