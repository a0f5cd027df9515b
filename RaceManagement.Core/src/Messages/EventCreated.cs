/*
 * Message announcing a newly created event by id. The data contract serializer includes only the
 * three DataMember properties: event id, publisher id and provisional flag.
 */
using RaceManagement.Core.Infrastructure.PubSub;
using System;
using System.Runtime.Serialization;

namespace RaceManagement.Core.Messages
{
    [Serializable]
    [DataContract]
    public class EventCreated : IMessage
    {
        [DataMember]
        public int EventId { get; set; }

        [DataMember]
        public Guid PublisherId { get; set; }

        [DataMember]
        public bool Provisional { get; set; }
    }
}
