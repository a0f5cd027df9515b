/*
 * Request naming an event with a ForceStopDecoder flag that is false unless set; the Response adds
 * no fields to the base.
 */
namespace ObriNoService.Contracts.Command
{
    public class EndTimingForEventArgs : CommandArgsBase<EndTimingForEventArgs.Response>
    {
        public static readonly string Command = "ENDTMG4EVT";

        public int EventId { get; set; }
        public bool ForceStopDecoder { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
