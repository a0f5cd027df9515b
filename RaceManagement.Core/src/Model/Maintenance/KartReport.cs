using System;

namespace RaceManagement.Core.Model.Maintenance
{
    /// <summary>
    /// Represents a report of a defect on a kart
    /// </summary>
    public class KartReport : IEntity
    {
        /// <summary>
        /// id of the kart report entry
        /// </summary>
        public virtual int Id { get; set; }

        /// <summary>
        /// which kart the report is for
        /// </summary>
        public virtual Kart Kart { get; set; }
        
        /// <summary>
        /// details about the defect on the kart
        /// </summary>
        public virtual string Notes { get; set; }
        
        /// <summary>
        /// when the kart defect was reported
        /// </summary>
        public virtual DateTime WhenReported { get; set; }

        /// <summary>
        /// when the kart defect was acknowledged - i.e. starting the fixing process
        /// </summary>
        public virtual DateTime? WhenAcknowledged { get; set; }
    }
}
