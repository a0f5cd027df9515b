/*
 * Records a servicing item done on a kart, with the kart, the service item and who did it. The
 * reply carries only the echoed command code.
 */
namespace ObriNoService.Contracts.Command
{
    public class RecordKartServicingArgs : CommandArgsBase<RecordKartServicingArgs.Response>
    {
        public int KartId { get; set; }
        public int ServiceItemId { get; set; }
        public string ServicedBy { get; set; }
        public static readonly string Command = "RCDKRTSERV";       //Record Kart Service

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
        }
    }
}
