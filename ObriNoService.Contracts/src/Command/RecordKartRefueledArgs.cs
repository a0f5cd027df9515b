/*
 * Records that a kart was refuelled and by whom, identified by KartId. The Response carries only
 * the echoed command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class RecordKartRefueledArgs : CommandArgsBase<RecordKartRefueledArgs.Response>
    {
        public int KartId { get; set; }
        public string RefueledBy { get; set; }
        public static readonly string Command = "RCDKRTFUL";        //Record Kart Refueled

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
