/*
 * Request naming a championship with a CompressedView flag; the Response returns FilePath, a
 * string that is null unless the handler sets it.
 */
namespace ObriNoService.Contracts.Command
{
    public class ExportChampionshipTableToExcelArgs : CommandArgsBase<ExportChampionshipTableToExcelArgs.Response>
    {
        public static readonly string Command = "EXPCHAMPTBLTOEXCL";

        public int ChampionshipId { get; set; }
        public bool CompressedView { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public string FilePath { get; set; }
        }
    }
}
