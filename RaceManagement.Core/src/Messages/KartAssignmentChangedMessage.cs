/*
 * Message that kart assignments changed for a session. It lists the affected race competitor ids
 * in a read-only collection and states whether UseTxMap applies.
 */
using RaceManagement.Core.Infrastructure.PubSub;
using System;
using System.Collections.Generic;

namespace RaceManagement.Core.Messages
{
    public class KartAssignmentChangedMessage : IMessage
    {
        public int SessionId { get; set; }
        public IReadOnlyCollection<int> RaceCompetitorIds { get; set; }
        public bool UseTxMap { get; set; }
        public Guid PublisherId { get; set; }
    }
}
