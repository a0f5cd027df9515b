/*
 * Replaces a race competitor in a session with an event competitor. The current one is named by a
 * race-competitor id and the new one by an event-competitor id, which are two different kinds of
 * id.
 */
namespace ObriNoService.Contracts.Command
{
    public class SwitchCompetitorArgs : CommandArgsBase<SwitchCompetitorArgs.Response>
    {
        public int EventId { get; set; }
        public int SessionId { get; set; }
        public int CurrentRaceCompetitorId { get; set; }
        public int NewEventCompetitorId { get; set; }

        public static readonly string Command = "SWTCCOMP";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return SwitchCompetitorArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
