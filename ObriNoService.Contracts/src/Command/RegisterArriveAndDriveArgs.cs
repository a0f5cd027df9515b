/*
 * Registers an arrive-and-drive competitor by name for an event, with the sessions booked. The
 * reply returns the new event competitor id.
 */
using System;

namespace ObriNoService.Contracts.Command
{
    public class RegisterArriveAndDriveArgs : CommandArgsBase<RegisterArriveAndDriveArgs.Response>
    {
        public int EventId { get; set; }
        public string CompetitorName { get; set; }
        public SessionBookingInfo[] Sessions { get; set; }

        public static readonly string Command = "REGADCMP";

        public class SessionBookingInfo
        {
            public TimeSpan StartTime { get; set; }
            /// <summary>
            /// Held as a string, unlike StartTime which is a TimeSpan, so its format is set by
            /// whatever reads it.
            /// </summary>
            public string SessionDuration { get; set; }
        }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public int EventCompetitorId { get; set; }
        }
    }
}
