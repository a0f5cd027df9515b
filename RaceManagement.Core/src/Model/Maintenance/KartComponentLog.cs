using System;

namespace RaceManagement.Core.Model.Maintenance
{
    /// <summary>
    /// Represents a kart component log entry - i.e. a record of when a kart component was replaced on a kart
    /// </summary>
    public class KartComponentLog : IEntity
    {
        /// <summary>
        /// id of the log entry
        /// </summary>
        public virtual int Id { get; set; }
        
        /// <summary>
        /// the kart the component was replaced on
        /// </summary>
        public virtual Kart Kart { get; set; }

        /// <summary>
        /// the component that was replaced
        /// </summary>
        public virtual KartComponent Component { get; set; }

        /// <summary>
        /// when the component was changed
        /// </summary>
        public virtual DateTime LastChanged { get; set; }
        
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
