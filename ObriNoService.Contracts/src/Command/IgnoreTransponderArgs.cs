/*
 * Marks one transponder number as ignored within a session. The reply carries nothing beyond the
 * shared command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class IgnoreTransponderArgs : CommandArgsBase<IgnoreTransponderArgs.Response>
    {
        public int SessionId { get; set; }
        public int Transponder { get; set; }

        public static readonly string Command = "IGNTX";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
