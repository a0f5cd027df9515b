/*
 * Asks for the available session types and takes no inputs. Its Response echoes the command code
 * and returns SessionTypeInfo entries.
 */
using ObriNoService.Contracts.Dto;

namespace ObriNoService.Contracts.Command
{
    public class GetSessionTypesArgs : CommandArgsBase<GetSessionTypesArgs.Response>
    {
        public static readonly string Command = "GETSESTYPES";

        public class Response : CommandResponseBase
        {
            public override string CommandId => Command;
            public SessionTypeInfo[] SessionTypes { get; set; }
        }
    }
}
