/*
 * Request with the track, promoter, name, kart assignment, schedule and class groups for a new
 * event; the Response returns NewEventId.
 */
using System;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class CreateEmptyEventArgs : CommandArgsBase<CreateEmptyEventArgs.Response>
    {
        public static readonly string Command = "CRTBLNKEVT";

        public int TrackId { get; set; }
        public int PromoterId { get; set; }
        public string EventName { get; set; }
        public KartAssignmentType KartAssignmentType { get; set; }
        public int? NumberDisplayMode { get; set; }
        public bool RetainKartAcrossSessions { get; set; }
        public DateTime ScheduledStartTime { get; set; }
        /// <summary>
        /// ClassGroups is an array of ClassGroupInfo and is null unless the caller sets it.
        /// </summary>
        public ClassGroupInfo[] ClassGroups { get; set; }
        public string ExternalEventBookingId { get; set; }
        /// <summary>
        /// ChampRoundNumber is a nullable short, so an event can be sent without a round number.
        /// </summary>
        public short? ChampRoundNumber { get; set; }
        public bool PublishResults { get; set; }
        public string ResultsEventCode { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public int NewEventId { get; set; }
        }
    }
}
