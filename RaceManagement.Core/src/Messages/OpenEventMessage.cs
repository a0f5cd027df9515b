/*
 * Message asking for an Event to be opened; Handled stays settable so a receiver can mark it dealt
 * with.
 */
using RaceManagement.Core.Model;

namespace RaceManagement.Core.Messages
{
    public class OpenEventMessage
    {
        public OpenEventMessage(Event evt)
        {
            Event = evt;
        }

        public Event Event { get; private set; }
        public bool Handled { get; set; }
    }
}
