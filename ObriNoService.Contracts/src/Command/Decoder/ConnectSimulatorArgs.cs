/*
 * A command with no request fields, whose reply adds nothing to the base response except a
 * CommandId that returns the request's static Command string.
 */
using ObriNoService.Contracts.Dto.Decoder;
using System.Text;

namespace ObriNoService.Contracts.Command.Decoder
{
    public class ConnectSimulatorArgs : CommandArgsBase<ConnectSimulatorArgs.Response>
    {
        public static readonly string Command = "CONCTSIM";

        public class Response : CommandResponseBase
        {
            public override string CommandId
            {
                get { return ConnectSimulatorArgs.Command; }
            }
        }
    }
}
