/*
 * Starts arrive-and-drive for an event. Unlike most replies here, the Response carries an EventId
 * of its own as well as the command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class StartArriveAndDriveArgs : CommandArgsBase<StartArriveAndDriveArgs.Response>
    {
        public int EventId { get; set; }

        public static readonly string Command = "STARTAD";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return StartArriveAndDriveArgs.Command;
                }
            }

            public int EventId { get; set; }

            public Response()
            {

            }
        }
    }
}
