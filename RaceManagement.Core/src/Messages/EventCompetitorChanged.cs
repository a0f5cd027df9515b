/*
 * Message naming an event competitor and a transponder number, tagged with a PublisherId.
 */
using RaceManagement.Core.Infrastructure.PubSub;
using System;

namespace RaceManagement.Core.Messages
{
    public class EventCompetitorChanged : IMessage
    {
        public Guid PublisherId { get; set; }
        public int EventCompetitorId { get; set; }
        public int TransponderNumber { get; set; }
    }
}
