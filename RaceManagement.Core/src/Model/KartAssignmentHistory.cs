/*
 * Records one kart change for a race competitor in a session: the kart and transponder before and
 * after, plus when the change happened.
 */
using ObriNo.Core.Model;
using RaceManagement.Core.Model.Maintenance;
using System;

namespace RaceManagement.Core.Model
{
    public class KartAssignmentHistory:IEntity
    {
        public KartAssignmentHistory() {}

        public virtual int Id { get; set; }
        public virtual Session Session { get; set; }
        public virtual RaceCompetitor RaceCompetitor { get; set; }
        public virtual Kart OldKart { get; set; }
        public virtual Kart NewKart { get; set; }
        public virtual TimeStamp? ChangeTimestamp { get; set; }
        public virtual DateTime ChangeTime { get; set; }
        /// <summary>
        /// Both transponder numbers are nullable, so either side of a change may have no number
        /// recorded.
        /// </summary>
        public virtual int? OldTransponder { get; set; }
        public virtual int? NewTransponder { get; set; }
    }
}
