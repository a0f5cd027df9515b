/*
 * Asks for the comment text of one session by SessionId. The Response echoes the command code and
 * returns the comment as a string.
 */
namespace ObriNoService.Contracts.Command
{
    public class GetSessionCommentArgs : CommandArgsBase<GetSessionCommentArgs.Response>
    {
        public int SessionId { get; set; }
        public static readonly string Command = "GETSESCMNT";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public string Comment { get; set; }
        }
    }
}
