/*
 * Asks for the transponder map and takes no inputs. The Response shares the command code through
 * CommandId and returns TransponderMapInfo entries.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetTransponderMapArgs : CommandArgsBase<GetTransponderMapArgs.Response>
    {
        public static readonly string Command = "GETTXMAP";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public TransponderMapInfo[] Map { get; set; }
        }
    }
}
