using RaceManagement.Core.Infrastructure.PubSub;
using System;
using System.Runtime.Serialization;

namespace RaceManagement.Core.Messages
{
    /// <summary>
    /// Announces that an event was deleted; serializable for sending between applications.
    /// </summary>
    [Serializable]
    [DataContract]
    public class EventDeleted : IMessage
    {
        [DataMember]
        public int EventId { get; set; }
    }
}
