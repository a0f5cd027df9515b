/*
 * A request naming a promoter by PromoterId, whose reply returns that promoter's resources as a
 * ResourceInfo array tagged with the shared command identifier.
 */
using ObriNoService.Contracts.Dto.Import;

namespace ObriNoService.Contracts.Command.Import
{
    public class FindResourcesArgs : CommandArgsBase<FindResourcesArgs.Response>
    {
        public static readonly string Command = "FINDIMPRES";

        public int PromoterId { get; set; }

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return FindResourcesArgs.Command; }
            }

            public ResourceInfo[] Resources { get; set; }
        }
    }
}
