/*
 * A lap record on one track for one class: the class id, name, code and subclass, a combined class
 * key, when it was set, the lap time and the competitor name.
 */
using System;
using ObriNo.Core.Model;

namespace ObriNoService.Contracts.Dto
{
    public class TrackRecordInfo
    {
        public int TrackRecordId { get; set; }

        public int TrackId { get; set; }

        public int RaceClassId { get; set; }
        public string RaceClassName { get; set; }
        public string RaceClassCode { get; set; }
        public string SubClass { get; set; }

        public string ClassKey { get; set; }

        public DateTime WhenSet { get; set; }
        public TimeStamp LapTime { get; set; }
        
        public string CompetitorName { get; set; }
    }
}
