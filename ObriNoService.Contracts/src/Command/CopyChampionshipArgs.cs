/*
 * Request copying the championship ChampionshipIdToCopy with a class id, new name and code; the
 * Response returns NewChampionshipId, which stays zero unless the handler sets it.
 */
namespace ObriNoService.Contracts.Command
{
    public class CopyChampionshipArgs : CommandArgsBase<CopyChampionshipArgs.Response>
    {
        public static readonly string Command = "COPYCHAMP";

        public int ChampionshipIdToCopy { get; set; }
        public int RaceClassId { get; set; }
        public string NewName { get; set; }
        public string ChampionshipCode { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public int NewChampionshipId { get; set; }
        }
    }
}
