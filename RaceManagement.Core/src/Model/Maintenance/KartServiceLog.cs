using System;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.Maintenance
{
    /// <summary>
    /// Represents a kart service log entry - i.e. a record of when a kart service item was carried out on a kart
    /// </summary>
    public class KartServiceLog : IEntity
    {
        /// <summary>
        /// id of the log entry
        /// </summary>
        public virtual int Id { get; set; }
        
        /// <summary>
        /// the kart that was serviced
        /// </summary>
        public virtual Kart Kart { get; set; }

        /// <summary>
        /// the service item that was serviced
        /// </summary>
        public virtual ServiceItem ServiceItem { get; set; }

        /// <summary>
        /// when the component was changed
        /// </summary>
        public virtual DateTime LastChanged { get; set; }
        
        /// <summary>
        /// the total number of laps on the kart when the service record was created
        /// </summary>
        public virtual int LapsAtLastChange { get; set; }
        
        /// <summary>
        /// the total runtime of the kart when the service record was created
        /// </summary>
        public virtual TimeStamp RunTimeAtLastChange { get; set; }
        
        /// <summary>
        /// Who changed the component
        /// </summary>
        public virtual string ChangedBy { get; set; }

        /// <summary>
        /// general notes about the log entry
        /// </summary>
        public virtual string Notes { get; set; }
    }
}
