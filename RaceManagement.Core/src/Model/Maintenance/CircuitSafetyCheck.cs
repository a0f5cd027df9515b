using System;

namespace RaceManagement.Core.Model.Maintenance
{
    /// <summary>
    /// Represents a circuit safety check log entry
    /// </summary>
    public class CircuitSafetyCheck : IEntity
    {
        /// <summary>
        /// id of the safety check record
        /// </summary>
        public virtual int Id { get; set; }
        
        /// <summary>
        /// what time the record was created
        /// </summary>
        public virtual DateTime WhenChecked { get; set; }
        
        /// <summary>
        /// who created the record
        /// </summary>
        public virtual string CheckedBy { get; set; }
    }
}
