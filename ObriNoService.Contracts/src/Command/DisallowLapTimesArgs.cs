/*
 * Request naming a session and an array of long lap passing ids, null unless set; Response adds no
 * fields.
 */
namespace ObriNoService.Contracts.Command
{
    public class DisallowLapTimesArgs : CommandArgsBase<DisallowLapTimesArgs.Response>
    {
        public static readonly string Command = "DSLWLT";

        public int SessionId { get; set; }
        public long[] LapPassingIds { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
