/*
 * Marks a kart as ignored within one session. The reply carries nothing beyond the echoed command
 * code.
 */
namespace ObriNoService.Contracts.Command
{
    public class IgnoreKartArgs : CommandArgsBase<IgnoreKartArgs.Response>
    {
        public int SessionId { get; set; }
        public int KartId { get; set; }

        public static readonly string Command = "IGNKART";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
