/*
 * Asks for the point schemes, with ShowArchived as the only filter. The nested Response reports
 * the same command code through CommandId and returns PointSchemeInfo entries.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetPointSchemesArgs : CommandArgsBase<GetPointSchemesArgs.Response>
    {
        public bool ShowArchived { get; set; }

        public static readonly string Command = "GETPTSCMS";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public PointSchemeInfo[] PointSchemes { get; set; }
        }
    }
}
