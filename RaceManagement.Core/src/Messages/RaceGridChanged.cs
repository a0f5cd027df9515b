/*
 * Serializable data-contract message that a session's race grid changed. It names the event and
 * the session, the provisional flag and the publisher, and all four properties are DataMember.
 */
using RaceManagement.Core.Infrastructure.PubSub;
using System;
using System.Runtime.Serialization;

namespace RaceManagement.Core.Messages
{
    [Serializable]
    [DataContract]
    public class RaceGridChanged : IMessage
    {
        [DataMember]
        public int EventId { get; set; }

        [DataMember]
        public int SessionId { get; set; }

        [DataMember]
        public bool Provisional { get; set; }

        [DataMember]
        public Guid PublisherId { get; set; }
    }
}
