/*
 * Starts the next arrive-and-drive run for an event. Unlike the StartArriveAndDriveArgs reply,
 * this reply carries no EventId, only the command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class StartNextArriveAndDriveRunArgs : CommandArgsBase<StartNextArriveAndDriveRunArgs.Response>
    {
        public int EventId { get; set; }

        public static readonly string Command = "STRTNXTADRUN";
        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get
                {
                    return StartNextArriveAndDriveRunArgs.Command;
                }
            }
            public Response()
            {

            }
        }
    }
}
