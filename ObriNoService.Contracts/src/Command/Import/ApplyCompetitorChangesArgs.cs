/*
 * A request that applies import changes to one event. It takes the same Changes and
 * NewOrChangedCompetitors arrays that FindImportChangesArgs returns, and its reply holds only the
 * base fields.
 */
using ObriNoService.Contracts.Dto.Import;

namespace ObriNoService.Contracts.Command.Import
{
    public class ApplyCompetitorChangesArgs : CommandArgsBase<ApplyCompetitorChangesArgs.Response>
    {
        public static readonly string Command = "APPLYCMPCHNGS";

        public int EventId { get; set; }

        public ImportCompetitorChange[] Changes { get; set; }

        public ImportEventCompetitorDetails[] NewOrChangedCompetitors { get; set; }
        
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return ApplyCompetitorChangesArgs.Command; }
            }
        }
    }
}
