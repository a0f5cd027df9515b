/*
 * Request naming an event competitor, an ExcludeFromMeetingType option and comment, plus arrays of
 * session ids and printer options; Response adds no fields.
 */
using ObriNo.Core.Enums;

namespace ObriNoService.Contracts.Command
{
    public class ExcludeFromMeetingArgs : CommandArgsBase<ExcludeFromMeetingArgs.Response>
    {
        public static readonly string Command = "EXCFRMMTG";

        public int EventId { get; set; }
        public int EventCompetitorId { get; set; }
        /// <summary>
        /// ExclusionOption is a non-nullable enum, so it always holds a value even when the caller
        /// omits it.
        /// </summary>
        public ExcludeFromMeetingType ExclusionOption { get; set; }
        public string ExclusionComment { get; set; }
        public int[] SessionIdsToReissue { get; set; }
        public Reports.PrintOption[] PrinterOptions { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
