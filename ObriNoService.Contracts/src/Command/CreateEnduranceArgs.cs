/*
 * Request holding track, class, competitor and kart counts, a schedule and three
 * SessionSettingsInfo blocks for a new event; the Response returns NewEventId.
 */
using System;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class CreateEnduranceArgs : CommandArgsBase<CreateEnduranceArgs.Response>
    {
        public static readonly string Command = "CRTEND";

        public int TrackId { get; set; }
        public int RaceClassId { get; set; }
        public string EventName { get; set; }
        public KartAssignmentType KartAssignmentType { get; set; }
        public bool RetainKartAcrossSessions { get; set; }
        public int? NumberDisplayMode { get; set; }
        public int NumberOfGroups { get; set; }
        public int NumberOfCompetitors { get; set; }

        public DateTime ScheduledStartTime { get; set; }
        /// <summary>
        /// ScheduledEndTime is nullable, while ScheduledStartTime always carries a value,
        /// DateTime.MinValue if unset.
        /// </summary>
        public DateTime? ScheduledEndTime { get; set; }

        /// <summary>
        /// Practice, qualifying and race settings are separate objects, and each is null unless the
        /// caller supplies it.
        /// </summary>
        public SessionSettingsInfo PracticeSettings { get; set; }
        public SessionSettingsInfo QualifyingSettings { get; set; }
        public SessionSettingsInfo RaceSettings { get; set; }

        public int NumberOfKarts { get; set; }
        public string ExternalEventBookingId { get; set; }

        /// <summary>
        /// EventImportId is a nullable Guid, so a request may omit it.
        /// </summary>
        public Guid? EventImportId { get; set; }
        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public int NewEventId { get; set; }
        }
    }
}
