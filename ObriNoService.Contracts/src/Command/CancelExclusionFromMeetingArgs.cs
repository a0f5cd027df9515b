/*
 * Request naming an event competitor in an event, plus session ids and printer options given as
 * arrays; Response adds no fields to the base.
 */
namespace ObriNoService.Contracts.Command
{
    public class CancelExclusionFromMeetingArgs : CommandArgsBase<CancelExclusionFromMeetingArgs.Response>
    {
        public static readonly string Command = "CANEXCFRMMTG";

        public int EventId { get; set; }
        public int EventCompetitorId { get; set; }
        public int[] SessionIdsToReissue { get; set; }
        public Reports.PrintOption[] PrinterOptions { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
