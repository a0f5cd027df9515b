/*
 * Stops arrive-and-drive for an event. Its request has the same shape as StartArriveAndDriveArgs,
 * but its reply has no EventId.
 */
namespace ObriNoService.Contracts.Command
{
    public class StopArriveAndDriveArgs : CommandArgsBase<StopArriveAndDriveArgs.Response>
    {
        public int EventId { get; set; }

        public static readonly string Command = "STOPAD";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return StopArriveAndDriveArgs.Command;
                }
            }

            public Response()
            {

            }
        }
    }
}
