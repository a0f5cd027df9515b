/*
 * Merges two competitors within a championship, keeping one id and removing the other. The reply
 * holds only the echoed command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class MergeCompetitorArgs : CommandArgsBase<MergeCompetitorArgs.Response>
    {
        public int ChampionshipId { get; set; }

        public int IdOfCompetitorToKeep { get; set; }

        public int IdOfCompetitorToRemove { get; set; }

        public static readonly string Command = "MERGCOMP";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
