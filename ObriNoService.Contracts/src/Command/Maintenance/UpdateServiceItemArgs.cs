/*
 * A request that updates one service item, named by ServiceItemId, with a code, a description, an
 * interval type and an integer interval. The reply carries only the base fields.
 */
using ObriNoService.Contracts.Dto.Maintenance;

namespace ObriNoService.Contracts.Command.Maintenance
{
    public class UpdateServiceItemArgs : CommandArgsBase<UpdateServiceItemArgs.Response>
    {
        public static readonly string Command = "UPDSVCITEM";

        public int ServiceItemId { get; set; }

        public string Code { get; set; }

        public string Description { get; set; }

        public ServiceIntervalTypeInfo IntervalType { get; set; }

        public int Interval { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return UpdateServiceItemArgs.Command; }
            }
        }
    }
}
