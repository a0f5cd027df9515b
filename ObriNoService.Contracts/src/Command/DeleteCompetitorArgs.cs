/*
 * Request carrying a single CompetitorId, zero when unset; the Response adds nothing to the base
 * fields.
 */
namespace ObriNoService.Contracts.Command
{
    public class DeleteCompetitorArgs : CommandArgsBase<DeleteCompetitorArgs.Response>
    {
        public static readonly string Command = "DLTCOMP";

        public int CompetitorId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
