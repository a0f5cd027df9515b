/*
 * Serializable data-contract message that a session changed. It carries only the session id and
 * the publisher id.
 */
using RaceManagement.Core.Infrastructure.PubSub;
using System;
using System.Runtime.Serialization;

namespace RaceManagement.Core.Messages
{
    [Serializable]
    [DataContract]
    public class SessionChanged : IMessage
    {
        [DataMember]
        public int SessionId { get; set; }

        [DataMember]
        public Guid PublisherId { get; set; }
    }
}
