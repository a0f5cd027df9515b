/*
 * Records that a kart component was replaced, naming the kart, the component and who made the
 * change. The reply holds only the command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class RecordKartComponentReplacementArgs : CommandArgsBase<RecordKartComponentReplacementArgs.Response>
    {
        public int KartId { get; set; }
        public int KartComponentId { get; set; }
        public string ChangedBy { get; set; }
        public static readonly string Command = "RCDKRTCMPCHG";     //Record Kart Component Change

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
