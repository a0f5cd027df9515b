/*
 * Asks for all promoters. Its reply uses the PromoterListInfo shape, which differs from the
 * PromoterInfo returned by the single-promoter lookup.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetPromotersArgs : CommandArgsBase<GetPromotersArgs.Response>
    {
        public static readonly string Command = "GETPRMTRS";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;

            public PromoterListInfo[] Promoters { get; set; }
        }
    }
}
