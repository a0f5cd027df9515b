/*
 * Request with track, class, start time and run settings for a new event; the Response returns
 * NewEventId, zero until set.
 */
using System;
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Command
{
    public class CreateArriveAndDriveArgs : CommandArgsBase<CreateArriveAndDriveArgs.Response>
    {
        public static readonly string Command = "CRTADSES";

        public int TrackId { get; set; }
        public int ClassId { get; set; }
        public DateTime StartTime { get; set; }
        public string DefaultRunDuration { get; set; }
        public bool RunSeparateSessions { get; set; }
        /// <summary>
        /// DelayBetweenSessions and HideCompetitorsAfter are TimeSpans, whereas DefaultRunDuration
        /// is a string left for the receiver to parse.
        /// </summary>
        public TimeSpan DelayBetweenSessions { get; set; }
        public TimeSpan HideCompetitorsAfter { get; set; }
        public string ExternalEventBookingId { get; set; }
        public KartAssignmentType KartAssignmentType { get; set; }
        /// <summary>
        /// NumberDisplayMode is a nullable int here, not an enum, so any integer or null can be
        /// sent.
        /// </summary>
        public int? NumberDisplayMode { get; set; }
        public bool PrintResult { get; set; }
        public bool PrintLaptimes { get; set; }
        public bool PublishToWeb { get; set; }
        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public int NewEventId { get; set; }
        }
    }
}
