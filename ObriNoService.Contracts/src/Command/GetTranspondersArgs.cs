/*
 * Asks for the transponder list and takes no inputs. The Response reports the same command code
 * through CommandId and returns TransponderInfo entries.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetTranspondersArgs : CommandArgsBase<GetTranspondersArgs.Response>
    {
        public static readonly string Command = "GETTXPS";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public TransponderInfo[] Transponders { get; set; }
        }
    }
}
