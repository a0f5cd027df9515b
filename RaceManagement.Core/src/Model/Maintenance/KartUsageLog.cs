/*
 * Entity recording the laps and run time put on one kart on a given usage date, keyed by its own
 * id.
 */
using System;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.Maintenance
{
    public class KartUsageLog : IEntity
    {
        public virtual int Id { get; set; }
        
        public virtual Kart Kart { get; set; }
        
        public virtual DateTime UsageDate { get; set; }
        
        public virtual int Laps { get; set; }

        public virtual TimeStamp RunTime { get; set; }
    }
}
