/*
 * A request that names one display by its integer DisplayId, answered by a reply that holds only
 * the base fields and the matching command identifier.
 */
namespace ObriNoService.Contracts.Command.Displays
{
    public class TestDisplayArgs : CommandArgsBase<TestDisplayArgs.Response>
    {
        public static readonly string Command = "TSTDISP";

        public int DisplayId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return TestDisplayArgs.Command; }
            }
        }
    }
}
