/*
 * Immutable message describing an event whose results are being published: its id, code and name,
 * whether the results are provisional, and whether the event should appear in the website event
 * list. All five values are fixed in the constructor and exposed through get-only properties.
 */
namespace RaceManagement.Core.Messages
{
    public class PublishingResultsMessage
    {
        public PublishingResultsMessage(
            int eventId, 
            string eventCode, 
            string eventName, 
            bool provisional,
            bool showInWebsiteEventList)
        {
            EventId = eventId;
            EventCode = eventCode;
            EventName = eventName;
            Provisional = provisional;
            ShowInWebsiteEventList = showInWebsiteEventList;
        }

        public int EventId { get; }
        public string EventCode { get; }
        public string EventName { get; }
        public bool Provisional { get; }
        public bool ShowInWebsiteEventList { get; }
    }
}
