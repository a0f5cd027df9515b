/*
 * A request naming one event by EventId. Its reply lists competitor changes and new or changed
 * competitor details, the two arrays that ApplyCompetitorChangesArgs takes back.
 */
using ObriNoService.Contracts.Dto.Import;

namespace ObriNoService.Contracts.Command.Import
{
    public class FindImportChangesArgs : CommandArgsBase<FindImportChangesArgs.Response>
    {
        public static readonly string Command = "FINDIMPCHNGS";

        public int EventId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return FindImportChangesArgs.Command; }
            }

            public ImportCompetitorChange[] Changes { get; set; }

            public ImportEventCompetitorDetails[] NewOrChangedCompetitors { get; set; }

        }
    }
}
