/*
 * Asks for a single promoter by PromoterId. The Response echoes the command code through CommandId
 * and returns one PromoterInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetPromoterArgs : CommandArgsBase<GetPromoterArgs.Response>
    {
        public int PromoterId { get; set; }
        public static readonly string Command = "GETPRMTR";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;

            public PromoterInfo Promoter { get; set; }
        }
    }
}
