/*
 * Asks for one race class by RaceClassId. The Response echoes the command code through CommandId
 * and returns a single RaceClassInfo.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetRaceClassArgs : CommandArgsBase<GetRaceClassArgs.Response>
    {
        public int RaceClassId { get; set; }
        public static readonly string Command = "GETCLS";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public RaceClassInfo RaceClass { get; set; }
        }
    }
}
