/*
 * Switches an event from one championship to another, naming both the source and the target by id.
 * The reply only returns the command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class SwitchChampionshipArgs : CommandArgsBase<SwitchChampionshipArgs.Response>
    {
        public int EventId { get; set; }
        public int FromChampionshipId { get; set; }
        public int ToChampionshipId { get; set; }

        public static readonly string Command = "SWTCHCHAMP";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SwitchChampionshipArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
