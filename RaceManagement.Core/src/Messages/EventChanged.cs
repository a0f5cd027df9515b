/*
 * Message carrying an Event object that has changed, without publisher id.
 */
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Messages
{
    public class EventChanged
    {
        public Event Event { get; set; }
    }
}
