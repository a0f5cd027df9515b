/*
 * Message that an event's schedule changed, carrying event id, provisional flag and publisher id.
 */
using RaceManagement.Core.Infrastructure.PubSub;
using System;

namespace RaceManagement.Core.Messages
{
    public class EventScheduleChanged : IMessage
    {
        public Guid PublisherId { get; set; }
        public int EventId { get; set; }
        public bool Provisional { get; set; }
    }
}
