using System;
using ObriNo.Core.Model;

namespace RaceManagement.Core.Model.Maintenance
{
    /// <summary>
    /// Represents a kart safety check log entry
    /// </summary>
    public class KartSafetyCheckLog : IEntity
    {
        /// <summary>
        /// id of the kart safety check log entry
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// the kart that was safety checked
        /// </summary>
        public virtual Kart Kart { get; set; }

        /// <summary>
        /// when the the safety check was performed
        /// </summary>
        public virtual DateTime CheckTime { get; set; }
        
        /// <summary>
        /// who performed the safety check
        /// </summary>
        public virtual string CheckedBy { get; set; }

        /// <summary>
        /// the total runtime of the kart at the safety check - i.e. the runtime that required a safety check
        /// </summary>
        public virtual TimeStamp RunTimeAtCheck { get; set; }

        /// <summary>
        /// the total amount of laps that have been completed on the kart at the safety check - i.e. the lap count that required a safety check
        /// </summary>
        public virtual int LapsAtCheck { get; set; }
    }
}
