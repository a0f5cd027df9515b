/*
 * Entity for a message tied to a session and a transponder, holding a message type id, raw bytes,
 * signal strength, loop, queued time and timeout. The nullable times stay null until set and
 * record the sent, received, failed, acknowledged, first-contact and passing moments.
 */
using ObriNo.Core.Enums;
using System;

namespace RaceManagement.Core.Model {
    public class TwoWayMessage: IEntity {
        public virtual int Id {get;set;}
        public virtual Session Session {get;set;}
        public virtual int TransponderId {get;set;}
        /// <summary>
        /// The competitor reference sits alongside the raw transponder id rather than replacing it.
        /// </summary>
        public virtual RaceCompetitor RaceCompetitor {get;set;}
        public virtual int NativeId {get;set;}
        public virtual short MessageTypeId {get;set;}
        public virtual byte[] MessageData {get;set;}
        public virtual double SignalStrength {get;set;}
        public virtual string Loop {get;set;}
        public virtual DateTime QueuedTime {get;set;}
        public virtual int Timeout {get;set;}
        public virtual DateTime? SentTime {get;set;}
        public virtual DateTime? ReceivedTime {get;set;}
        public virtual DateTime? FailedTime {get;set;}
        public virtual DateTime? AcknowledgedTime {get;set;}
        public virtual DateTime? FirstContactTime {get;set;}
        public virtual DateTime? PassingTime {get;set;}
    }
}
