/*
 * Asks for the list of race classes. IncludeArchived decides whether archived classes are part of
 * the request, and the reply carries RaceClassInfo entries.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetRaceClassesArgs : CommandArgsBase<GetRaceClassesArgs.Response>
    {
        public bool IncludeArchived { get; set; }
        public static readonly string Command = "GETRACCLSES";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;

            public RaceClassInfo[] Classes { get; set; }
        }
    }
}
