/*
 * Serializable data-contract message announcing a saved session result. It matches
 * MergeResultSavedMessage property for property, except that it carries SessionId where that one
 * carries MergeId. Every property is a DataMember.
 */
using RaceManagement.Core.Infrastructure.PubSub;
using System;
using System.Runtime.Serialization;

namespace RaceManagement.Core.Messages
{
    [Serializable]
    [DataContract]
    public class SessionResultSavedMessage : IMessage
    {
        [DataMember]
        public string Source { get; set; }

        [DataMember]
        public int EventId { get; set; }

        [DataMember]
        public Guid PublisherId { get; set; }

        [DataMember]
        public int SessionId { get; set; }

        [DataMember]
        public bool Provisional { get; set; }

        [DataMember]
        public bool IsChampRound { get; set; }
    }
}
