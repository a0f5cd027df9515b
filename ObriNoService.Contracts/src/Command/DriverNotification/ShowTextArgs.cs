/*
 * A request carrying a single Text string to show, answered by a reply that holds only the base
 * fields and the matching command identifier.
 */
namespace ObriNoService.Contracts.Command.DriverNotification
{
    public class ShowTextArgs : CommandArgsBase<ShowTextArgs.Response>
    {
        public static readonly string Command = "NOT_SHOWTXT";

        public string Text { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return ShowTextArgs.Command; }
            }
        }
    }
}
