/*
 * Carries a full set of event settings: name, dates, promoter and track, publishing flags, kart
 * assignment, officials, report images and timing source. Unlike UpdateChampionshipArgs, every
 * value-type field is non-nullable. Each request therefore sends a value for each one, which is
 * false, 0 or the enum's zero value when left unset.
 */
using System;
using ObriNo.Core.Enums;
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class UpdateEventArgs : CommandArgsBase<UpdateEventArgs.Response>
    {
        public int EventId { get; set; }

        public string NewName { get; set; }
        public DateTime NewDate { get; set; }
        /// <summary>
        /// Both dates are plain DateTime values; nothing here checks that NewEndDate falls on or
        /// after NewDate.
        /// </summary>
        public DateTime NewEndDate { get; set; }
        public int PromoterId { get; set; }
        public int TrackId { get; set; }
        public bool IsTeamEvent { get; set; }
        public bool PublishResultToWeb { get; set; }

        public string ResultsEventCode { get; set; }

        public bool ShowInWebsiteEventList { get; set; }

        public KartAssignmentType KartAssignmentType { get; set; }

        public bool RetainKartAcrossSessions { get; set; }

        public bool UseTransponderMap { get; set; }
        
        /// <summary>
        /// An array of EventOfficialInfo; null and empty are distinct values.
        /// </summary>
        public EventOfficialInfo[] Officials { get; set; }

        public string EventReportImageFullName { get; set; }
        public string EventReportFooterImage { get; set; }

        public EventCompetitorType CompetitorType { get; set; }
        public TimingSource PrimaryTimingSource { get; set; }
        
        public NumberDisplayMode NumberDisplayMode { get; set; }

        public string UkartEventId { get; set; }
        public bool PublishScheduledStartTimes { get; set; }
        public bool PublishSessionRunningTime { get; set; }

        public bool PublishNotifications { get; set; }

        /// <summary>
        /// A double; this contract does not limit it to any range.
        /// </summary>
        public double QualifyingSessionPercentageThreshold { get; set; }
        
        public static readonly string Command = "UPDEVT";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return UpdateEventArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
