/*
 * Request naming an event plus a ForceStopDecoder flag that is false unless set; Response adds no
 * fields.
 */
namespace ObriNoService.Contracts.Command
{
    public class CompleteEventArgs : CommandArgsBase<CompleteEventArgs.Response>
    {
        public static readonly string Command = "CMPLTEVT";

        public int EventId { get; set; }
        public bool ForceStopDecoder { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
