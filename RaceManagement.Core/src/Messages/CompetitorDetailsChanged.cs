/*
 * Message carrying new values for an event competitor's details, with a PublisherId as an
 * IMessage. It holds both an EventCompetitorId and an OriginalEventCompetitorId, so a receiver can
 * tell the two ids apart when they differ.
 */
using RaceManagement.Core.Infrastructure.PubSub;
using System;

namespace RaceManagement.Core.Messages
{
    public class CompetitorDetailsChanged : IMessage
    {
        public Guid PublisherId { get; set; }
        public int EventCompetitorId { get; set; }
        public int OriginalEventCompetitorId { get; set; }
        public string NewNumber { get; set; }
        public string NewName { get; set; }
        public string NewResultsNickname { get; set; }
        public string NewSubClass { get; set; }
        public int NewTxNumber { get; set; }
        public bool NewIsNovice { get; set; }
        public bool NewIsRacing { get; set; }
        public string NewNickname { get; set; }
        public bool NewHideOnResults { get; set; }
    }
}
