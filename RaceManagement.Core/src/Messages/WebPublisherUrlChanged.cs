/*
 * Serializable data-contract message that a web publisher URL changed. It carries the promoter id,
 * the new URL and the publisher id.
 */
using RaceManagement.Core.Infrastructure.PubSub;
using System;
using System.Runtime.Serialization;

namespace RaceManagement.Core.Messages
{
    [Serializable]
    [DataContract]
    public class WebPublisherUrlChanged : IMessage
    {
        [DataMember]
        public Guid PublisherId { get; set; }

        [DataMember]
        public int PromoterId { get; set; }

        [DataMember]
        public string WebPublisherUrl { get; set; }
    }
}
