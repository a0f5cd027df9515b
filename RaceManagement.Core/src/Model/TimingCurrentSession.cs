/*
 * Entity holding a nullable current session id and the time it was last updated.
 */
using System;

namespace RaceManagement.Core.Model {
    public class TimingCurrentSession: IEntity {
        public virtual int Id{get;set;}
        public virtual int? CurrentSessionId {get;set;}
        public virtual DateTime LastUpdate {get;set;}
    }
}
