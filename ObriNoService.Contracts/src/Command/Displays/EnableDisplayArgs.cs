/*
 * A request that names a display by its DisplayName string rather than a numeric id, with a reply
 * carrying only the shared command identifier.
 */
namespace ObriNoService.Contracts.Command.Displays
{
    public class EnableDisplayArgs : CommandArgsBase<EnableDisplayArgs.Response>
    {
        public static readonly string Command = "ENADISP";

        public string DisplayName { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return EnableDisplayArgs.Command; }
            }
        }
    }
}
