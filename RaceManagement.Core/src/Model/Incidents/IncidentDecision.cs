using System;
using ObriNo.Core.Enums;
using RaceManagement.Core.Model.Penalties;

namespace RaceManagement.Core.Model.Incidents
{
    /// <summary>
    /// Represents a decision for an incident
    /// </summary>
    public class IncidentDecision : IEntity
    {
        /// <summary>
        /// the db id of the record
        /// </summary>
        public virtual int Id { get; set; }
        
        /// <summary>
        /// the incident id of the decision - used when creating records on another database, but the decision entity needs to be the same
        /// </summary>
        public virtual int IncidentDecisionId { get; set; }
        
        /// <summary>
        /// what event the decision belongs to
        /// </summary>
        public virtual Event Event { get; set; }
        
        /// <summary>
        /// what session the decision belongs to
        /// </summary>
        public virtual Session Session { get; set; }
        
        /// <summary>
        /// the race competitor that the decision is for
        /// </summary>
        public virtual RaceCompetitor RaceCompetitor { get; set; }
        
        /// <summary>
        /// the penalty type for the decision
        /// </summary>
        public virtual IncidentPenaltyType PenaltyType { get; set; }
        
        /// <summary>
        /// the penalty value for the decision
        /// </summary>
        public virtual int PenaltyValue { get; set; }
        
        /// <summary>
        /// the regulation the decision is related to
        /// </summary>
        public virtual string Regulation { get; set; }
        
        /// <summary>
        /// the text reason for why the decision was made
        /// </summary>
        public virtual string Reason { get; set; }
        
        /// <summary>
        /// when the decision was made in utc time
        /// </summary>
        public virtual DateTime DecisionTimeUtc { get; set; }
        
        /// <summary>
        /// when the decision was applied to the timing system in utc time
        /// </summary>
        public virtual DateTime? TimeAppliedInTimingUtc { get; set; }
        
        /// <summary>
        /// the penalty made as a result of this decision
        /// </summary>
        public virtual PenaltyBase Penalty { get; set; }
        
        /// <summary>
        /// when the decision was applied to the results of the session (however, this is not required as the penalties could have been postponed and then confirmed by marshal)
        /// </summary>
        public virtual DateTime? TimeResultIssuedUtc { get; set; }
        
        /// <summary>
        /// version of the decision that was uploaded to the results
        /// </summary>
        public virtual int? ResultIssuedVersion { get; set; }
        
        /// <summary>
        /// when the decision was last uploaded to the results
        /// </summary>
        public virtual DateTime? LastUploadSyncUtc { get; set; }
        
        /// <summary>
        /// has the decision been archived
        /// </summary>
        public virtual bool Archived { get; set; }
        
        /// <summary>
        /// does the decision require syncing
        /// </summary>
        public virtual bool RequireSync { get; set; }
        
        /// <summary>
        /// when was the last sync requested
        /// </summary>
        public virtual DateTime? LastSyncRequested { get; set; }

        /// <summary>
        /// update state to require a sync operation
        /// </summary>
        public virtual void RequestResync()
        {
            // Marks the decision for another sync. RequireSync and LastSyncRequested are set
            // together so the request time matches the flag.
            this.RequireSync = true;
            // Stored in UTC like the other time fields on this decision.
            this.LastSyncRequested = DateTime.UtcNow;
        }
    }
}
