/*
 * Serializable data-contract message announcing a saved merge result for an event. It carries the
 * MergeId, a free-form Source string, and the Provisional and IsChampRound flags. All six
 * properties are DataMember, so all six are serialized.
 */
using RaceManagement.Core.Infrastructure.PubSub;
using System;
using System.Runtime.Serialization;

namespace RaceManagement.Core.Messages
{
    [Serializable]
    [DataContract]
    public class MergeResultSavedMessage : IMessage
    {
        [DataMember]
        public string Source { get; set; }

        [DataMember]
        public int EventId { get; set; }

        [DataMember]
        public Guid PublisherId { get; set; }

        [DataMember]
        public int MergeId { get; set; }

        [DataMember]
        public bool Provisional { get; set; }

        [DataMember]
        public bool IsChampRound { get; set; }
    }
}
